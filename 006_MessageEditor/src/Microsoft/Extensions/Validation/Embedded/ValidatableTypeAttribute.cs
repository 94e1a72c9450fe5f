using System;

namespace Microsoft.Extensions.Validation.Embedded
{
    /// <summary>
    /// Marker attribute that enables validation for a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ValidatableTypeAttribute : Attribute
    {
    }
}
