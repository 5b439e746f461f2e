/*
 * Navigation kinds: None is zero and the default, and DateTime is the only other value.
 */
using System;
namespace Syvatec.Forms.Views
{
    public enum NavigationeTypeEnum
    {
        None = 0,
        DateTime = 1,
    }
}
