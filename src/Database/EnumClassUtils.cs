/*
 * Enum helpers whose constraint, TEnum : struct, TClass, with TClass fixed to Enum by EnumUtils,
 * limits TEnum to enum types. They parse names and check whether an int is a declared value of an
 * enum.
 */
using System;
using System.Collections.Generic;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    public abstract class EnumClassUtils<TClass> where TClass : class
    {

        ///////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static TEnum Parse<TEnum>(string value) where TEnum : struct, TClass
        {
            // Enum.Parse is case-sensitive, also accepts numeric strings, and throws
            // ArgumentException for unknown names.
            return (TEnum)Enum.Parse(typeof(TEnum), value);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static bool ContainsValue<TEnum>(int a_value) where TEnum : struct, TClass
        {
            try
            {
                // Only declared values count: for enum { A = 1, B = 4 }, 4 gives true while 2 and
                // the combination 5 give false. If the cast to int[] fails, as for enums whose
                // underlying type is not int-sized, the exception is swallowed and false is
                // returned.
                HashSet<int> allValues = new HashSet<int>((int[])Enum.GetValues(typeof(TEnum)));
                if (allValues.Contains(a_value))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static void CheckArgument<TEnum>(int a_value, string a_msg) where TEnum : struct, TClass
        {
            if (!ContainsValue<TEnum>(a_value))
            {
                throw new ArgumentException(a_msg);
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static void CheckArgument<TEnum>(int a_value, Func<string> a_msgFunc) where TEnum : struct, TClass
        {
            if (!ContainsValue<TEnum>(a_value))
            {
                // The message delegate runs only when the check fails.
                throw new ArgumentException(a_msgFunc());
            }
        }

    } // class 

    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    public class EnumUtils : EnumClassUtils<Enum>
    {
    } // class 
} // ns
