using System;

namespace RaceDirector.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the calling property (a code-analysis hint).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
