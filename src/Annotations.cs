using System;

namespace RALSANIX.ASTS.Client.Annotations
{
    /// <summary>
    /// Marks a parameter that must not be null; nothing checks it at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a parameter that may be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class CanBeNullAttribute : Attribute
    {
    }
}
