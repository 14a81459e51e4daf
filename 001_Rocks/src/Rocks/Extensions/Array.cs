/*
 * Compares two object lists by position with static Equals, so null elements compare safely: two
 * null lists are equal, one null list is unequal, and differing lengths fail before any element is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.Extensions
{
   public static class Array
    {
        public static bool AreEqual(this List<object> l1, List<object> l2) 
        {
            if(l1 == null)
            {
                if (l2 == null)
                    return true;
                return false;
            }
            if (l2 == null)
                return false;
            if (l1.Count != l2.Count)
                return false;
            for(int i=0; i < l1.Count; i++)
            {
                if (!Equals(l1[i], l2[i]))
                    return false;
            }
            return true;
        }
    }
}
