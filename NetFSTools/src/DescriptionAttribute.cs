/*
 * Attribute that attaches a description to a single field; IsObsolete, IsIgnored and LongDesc are
 * set as named arguments, and the parameterless constructor leaves the description empty.
 */
using System;
namespace NetFSTools
{
	[AttributeUsage (AttributeTargets.Field, AllowMultiple = false)]
    public class DescriptionAttribute : System.Attribute
    {
		string description = "";

        public bool IsObsolete = false;
        public bool IsIgnored = false;
        public string LongDesc = "";

		public string Description {
			get { return description; }
		}

		public DescriptionAttribute (string description)
		{
			this.description = description;
		}
		public DescriptionAttribute ()
		{
		}
    }	// class DescriptionAttribute
}
