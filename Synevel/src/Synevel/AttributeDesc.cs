/*
 * Defines two attributes that each store one string given to the constructor and expose it
 * read-only; DescriptorAttribute can be applied several times to one class or struct, while
 * DisplayAttribute keeps the default attribute usage.
 */
using System;

namespace Synevel
{
    public class DisplayAttribute : System.Attribute
    {
        protected string displayText;

        public DisplayAttribute(string DisplayText)
        {
            displayText = DisplayText;
        }

        public string DisplayText
        {
            get { return displayText; }
        }
    }

    /// <summary>
    /// Placing this attribute on anything other than a class or struct is a compile-time error.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct,
        AllowMultiple = true)]
    public class DescriptorAttribute : System.Attribute
    {
        protected string descriptorText;

        public DescriptorAttribute(string DescriptorText)
        {
            descriptorText = DescriptorText;
        }

        public string DescriptorText
        {
            get { return descriptorText; }
        }
    }
}
