/*
 * Builds expression-tree calls and pulls open generic method definitions out of lambda bodies.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace xcorebridge.Expressions
{
    public class ExpressionsHelper
    {
        public static MethodInfo Where2;

        public static MethodInfo FirstOrDefault1;
        public static MethodCallExpression GetExpressionFor(Type inputType, MethodInfo methodInfo, string parameterName)
        {
			// methodInfo must be static and accept one inputType argument; the parameter is newly
			// created.
			return Expression.Call(methodInfo, Expression.Parameter(inputType, parameterName));
        }
        public static MethodInfo GenericMethodOf<TReturn>(Expression<Func<object, TReturn>> expression)
        {
            return GenericMethodOf(expression as Expression);
        }
        static MethodInfo GenericMethodOf(Expression expression)
        {
            // E.g. o => o.Foo<int>() yields Foo<>; the body must be a generic method call.
            return ((expression as LambdaExpression).Body as MethodCallExpression).Method.GetGenericMethodDefinition();
        }
    }
}
