using System;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Marks a property whose detail is shown inline.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InlineDetail : Attribute
    {
    }
}
