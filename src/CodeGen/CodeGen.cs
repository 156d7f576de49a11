/*
 * Declares a CodeGen class that defines no members or behavior.
 */
using System.Linq.Expressions;

namespace xcorebridge.CodeGen
{
    public class CodeGen
    {        
    }
}
