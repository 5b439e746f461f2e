/*
 * Rates free Java heap against total heap as a colour: red below one eighth, orange below three
 * eighths, green otherwise; for example, 100 MB free of 400 MB is one quarter, so orange.
 */
using System;
using Syvatec.Forms.Services;

namespace AlreRa.Droid.Services
{
    public class MemoryService : IMemoryService
    {
        Xamarin.Forms.Color IMemoryService.GetMemoryStatus()
        {
            GC.Collect();
            var runtime = Java.Lang.Runtime.GetRuntime();
            double freeMemory = runtime.FreeMemory();
            double eighthOfTotal = runtime.TotalMemory() / 8f;
            if (freeMemory < eighthOfTotal)
                return Xamarin.Forms.Color.Red;
            if (freeMemory < 3d * eighthOfTotal)
                return Xamarin.Forms.Color.Orange;
            return Xamarin.Forms.Color.Green;
        }
    }
}
