/*
 * Adds a ToStringCollection extension that copies a string sequence into a new StringCollection. A
 * null source throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Autodesk.ProcessPower.P3dProjectParts
{
    static class Enumerable
    {
        public static StringCollection ToStringCollection(this IEnumerable<string> col)
        {
            if (col == null)
            {
                throw new ArgumentNullException("col");
            }
            StringCollection sc = new StringCollection();
            sc.AddRange(col.ToArray());
            return sc;
        }
    }
}
