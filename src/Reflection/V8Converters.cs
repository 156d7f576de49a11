/*
 * Reduces CLR type codes to a small set of V8 value kinds and builds overload ids from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xcorebridge.Extensions;

namespace xcorebridge.Reflection
{
    public static class V8Converters
    {
        /// <summary>
        /// Joins a '.' plus the numeric V8TypeCode for each parameter, in order. No parameters give
        /// an empty string. Parameters whose types map to the same kind, such as int and short,
        /// produce the same id.
        /// </summary>
        public static string CreateOverloadId(IEnumerable<InfoParameter> parameters)
        {
            return string.Join("", 
                parameters.Select(p => "." + ((int)FromClr(p.Type.TypeCode)).ToString())
            );
        }

        public static V8TypeCode FromClr(TypeCode typeCode)
        {
            switch (typeCode)
            {
                case TypeCode.Boolean:
                    return V8TypeCode.v8Boolean;

                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return V8TypeCode.v8Int32;

                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return V8TypeCode.v8Uint32;

                case TypeCode.Single:
                case TypeCode.Double:
                    return V8TypeCode.v8Number;

                case TypeCode.String:
                    return V8TypeCode.v8String;

                // Everything else falls to v8Unknown, including Int64, UInt64, Decimal, Char,
                // DateTime and Object.
                default:
                    return V8TypeCode.v8Unknown;
            }
        }
    }
}
