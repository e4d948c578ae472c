/*
 * Resolves a dot-separated member path on XPO objects, following one segment per loop pass and
 * returning the last member's value. For example, "A.B.C" reads A, then B, and finally C.
 */
using DevExpress.Xpo;
using MesoXPO.Models;
using System;
using System.Linq;

namespace TalleLix.Extensions
{
    public static class XpHelper
    {
        # region NestedMemberValue

        public static object GetNestedMemberValue(this XPBaseObject o, string propertyName)
        {
            while (propertyName.Contains('.'))
            {

            
                // parse nested property name
                var firstDot = propertyName.IndexOf('.');
                string firstPart = propertyName.Substring(0, firstDot);
                object firstObject = o.GetMemberValue(firstPart);

                // A null or non-XPO intermediate value ends the walk early with null.
                if (!(firstObject is XPBaseObject))
                    return null;

                string nextProperty = propertyName.Substring(firstDot + 1, propertyName.Length - firstDot - 1);

                o = o.GetMemberValue(firstPart) as XPBaseObject;
                propertyName = nextProperty;
            }

            // Without dots, the loop is skipped and the member is read directly.
            return o?.GetMemberValue(propertyName);
        }

        #endregion 
    }
}
