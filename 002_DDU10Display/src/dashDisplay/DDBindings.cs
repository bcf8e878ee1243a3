/*
 * Abstract base whose subclasses each take a value of any type through Update.
 */
using System.Windows;
using NCalc;

namespace DDU10Display.DashDisplay
{
    public abstract class DynamicBinding
    {
        public abstract void Update(object value);
    }
}
