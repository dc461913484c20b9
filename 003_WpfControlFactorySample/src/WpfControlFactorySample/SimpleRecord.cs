/*
 * Plain data class with a string and two Boolean properties, each a get/set pair over its own
 * private field.
 */
using System;

namespace WpfControlFactorySample
{
    public class SimpleRecord
    {
        private string fName;
        private Boolean fBool;
        /// <summary>
        /// Nullable, so besides true and false this can also hold null.
        /// </summary>
        private Boolean? fNullableBool;

        public string Name
        {
            get { return fName; }
            set { fName = value; }
        }

        public Boolean Bool
        {
            get { return fBool; }
            set { fBool = value; }
        }

        public Boolean? NullableBool
        {
            get { return fNullableBool; }
            set { fNullableBool = value; }
        }
    }
}
