/*
 * Guard helpers that throw an ArgumentException carrying the given message, with no parameter
 * name, when a string argument is null or empty or a Guid argument is Guid.Empty; a
 * whitespace-only string passes.
 */
using System;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    internal class ArgumentUtils
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static void CheckArgument(String a_arg, string a_msg)
        {
            if (String.IsNullOrEmpty(a_arg))
            {
                throw new ArgumentException(a_msg);
            }
        }

        public static void CheckArgument(Guid a_arg, string a_msg)
        {
            if (Guid.Empty == a_arg)
            {
                throw new ArgumentException(a_msg);
            }
        }

    } // class

} // ns
