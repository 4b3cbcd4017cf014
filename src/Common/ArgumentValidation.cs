using System;

namespace Scada.Common
{
    /// <summary>
    /// Checks the arguments of public calls
    /// </summary>
    public static class ArgumentValidation
    {
        /// <summary>
        /// Throws if the string argument is null or empty
        /// </summary>
        /// <param name="name">the argument's name</param>
        /// <param name="value">the argument's value</param>
        public static void ValidateString(string name, string value)
        {
            if (value == null) {
                throw new ArgumentNullException(name);
            }
            if (value.Length == 0) {
                throw new ArgumentException("The argument must not be empty.", name);
            }
        }
    }
}
