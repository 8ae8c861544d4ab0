/*
 * Holds one configured source culture name with its expansion percent, which can't be negative.
 */
using System;

namespace Microsoft.Multilingual.Translation.Providers
{
    class SourceCultureOM
    {
        private int expansionPercent = 0;

        public string SourceCultureName
        {
            get;
            set;
        }

        public int ExpansionPercent
        {
            get { return expansionPercent; }
            internal set
            {
                // Zero is accepted and gives one padding unit; a negative value throws, which ends
                // Initialize.
                if (value < 0)
                    throw new IndexOutOfRangeException("ExpansionPercent can't less than zero!");

                this.expansionPercent = value;
            }
        }
    }
}
