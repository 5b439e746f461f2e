/*
 * Reports the device's memory status as a Xamarin.Forms Color rather than as a number.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Services
{
    public interface IMemoryService
    {
        //Memory
        Color GetMemoryStatus();
    }
}
