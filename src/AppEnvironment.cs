using System;
using System.Linq;
using System.Diagnostics;

namespace ReSI
{
    /// <summary>
    /// The flags live in process environment variables, so processes started after they are set
    /// inherit them.
    /// </summary>
    class AppEnvironment
    {
        #region Set Environment Variables

        public static void SetUSB(bool value)
        {
            // bool.ToString writes "True" or "False", which bool.TryParse reads back without
            // regard to case.
            Environment.SetEnvironmentVariable("RESI_USB", value.ToString());
        }

        public static void SetReadonly(bool value)
        {
            Environment.SetEnvironmentVariable("RESI_READONLY", value.ToString());
        }

        public static void SetTest(bool value)
        {
            Environment.SetEnvironmentVariable("RESI_TEST", value.ToString());
        }

        #endregion

        #region Get Environment Variables

        /// <summary>
        /// Check if this is running from a USB drive
        /// </summary>
        /// <returns>is usb or not</returns>
        public static bool IsUsb()
        {
            var isUsb = false;
            // A missing or unparsable variable leaves the flag false.
            bool.TryParse(Environment.GetEnvironmentVariable("RESI_USB"), out isUsb);
            return isUsb;
        }

        /// <summary>
        /// Check if user account has only readonly permissions
        /// </summary>
        /// <returns>is readonly or not</returns>
        public static bool IsReadOnly()
        {
            var isReadOnly = false;
            bool.TryParse(Environment.GetEnvironmentVariable("RESI_READONLY"), out isReadOnly);
            return isReadOnly;
        }

        /// <summary>
        /// Check if debugger attached or test directive enabled.
        /// </summary>
        /// <returns>is debugger attached or test directive enables</returns>
        public static bool IsTest()
        {
            // check if debugger attached
            var isTest = Debugger.IsAttached;
            // check if test flag in environment variables
            if (!isTest)
            {
                // This is only reached when no debugger is attached, so the variable can turn test
                // mode on but never off.
                bool.TryParse(Environment.GetEnvironmentVariable("RESI_TEST"), out isTest);
            }

            return isTest;
        }

        #endregion
    }
}
