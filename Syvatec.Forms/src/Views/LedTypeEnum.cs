/*
 * Kinds of status LED indicator. Memory is zero, so it is the default value.
 */
using System;
namespace Syvatec.Forms.Views
{
    public enum LedTypeEnum
    {
        Memory = 0,
        Battery = 1,
        Storage = 2,
        WebSocket = 3,
        Custom = 4
    }
}
