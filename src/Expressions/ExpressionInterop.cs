using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using xcorebridge.Extensions;

namespace xcorebridge.Expressions
{
    /// <summary>
    /// These helpers allow us to build lambda expressions among other things for CLR reflected objects
    /// </summary>
    public static class ExpressionInterop
    {
        // These will be used for managing our different conversions in marshalling
        private static IDictionary<Type, MethodInfo> _toClrConversions;
        private static IDictionary<Type, MethodInfo> _fromClrConversions;

        // References to async methods
        private static MethodInfo _asyncConvertBack;
        private static MethodInfo _asyncConvertBackVoid;

        // Reference to the object conversion method
        private static MethodInfo _writeObject;

        // Static constructor for ExpressionInterop
        static ExpressionInterop()
        {
            // Let's setup our dictionaries
            _toClrConversions = new Dictionary<Type, MethodInfo>();
            _fromClrConversions = new Dictionary<Type, MethodInfo>();

            // Our type we'll be reflecting on
            Type exprType = typeof(ExpressionInterop);
            // Let's add the various conversion methods
            _toClrConversions[typeof(Boolean)] = exprType.GetMethod("ReadBool");
            _toClrConversions[typeof(Int32)] = exprType.GetMethod("ReadInt32");
            _toClrConversions[typeof(Double)] = exprType.GetMethod("ReadNumber");
            _toClrConversions[typeof(String)] = exprType.GetMethod("ReadString");

            _fromClrConversions[typeof(Boolean)] = exprType.GetMethod("WriteBool");
            _fromClrConversions[typeof(Int32)] = exprType.GetMethod("WriteInt32");
            _fromClrConversions[typeof(Double)] = exprType.GetMethod("WriteNumber");
            _fromClrConversions[typeof(String)] = exprType.GetMethod("WriteString");
            _fromClrConversions[typeof(void)] = exprType.GetMethod("WriteNull");

            // Cache it
            _asyncConvertBack = exprType.GetMethod("AsyncConvertBack");
            _asyncConvertBackVoid = exprType.GetMethod("AsyncConvertBackVoid");

            // Stashing our object conversion methods
            _writeObject = exprType.GetMethod("WriteObject");
        }

        /*
         * This method will build the expression based on serialized method info. This method will basically
         * setup the expressions so that the arguments we have serialized turn into the appropriate CLR types
         * so that we can build the appropriate expression
         */
        public static Expression<Func<int, IntPtr, Object>> BuildNewObject(ConstructorInfo constructorInfo)
        {
            // This many bytes per parameter
            int alignment = Interop.Alignment;

            // The layout shared by all builders is that parameter i sits at parameters + i *
            // Interop.Alignment, e.g. with 8 bytes the third argument is at offset 16.
            var body = new List<Expression>();
            var exprList = new List<Expression>();
            var localVars = new List<ParameterExpression>();

            // Get the declaring type
            Type declType = constructorInfo.DeclaringType;

            // We'll make an instance to assign our object to
            var instance = Expression.Variable(declType, "instance");
            localVars.Add(instance);

            // Length of the params
            var length = Expression.Parameter(typeof(int), "length");

            // Convert that pointer to a list of params
            var parameters = Expression.Parameter(typeof(IntPtr), "parameters");

            // We'll need a pointer for incrementing through the array
            var ptr = Expression.Variable(typeof(IntPtr), "ptr");
            localVars.Add(ptr);

            // Get our parameter infos
            var pis = constructorInfo.GetParameters();
            // Arguments are converted in declaration order into locals, so every conversion runs
            // before the constructor is called.
            for (int i = 0; i < pis.Length; i++)
            {
                // Grab the parameter info
                var pi = pis[i];

                // Get the expression for converting from a void* to whatever type we need
                var conversionMethod = ToClrConversions(pi.ParameterType);

                // Increment the pointer by the alignment (skip the first one)
                if (i != 0)
                {
                    // The offset comes from the base pointer each time, not by adding to ptr, so a
                    // step can't accumulate error.
                    var incrementPtr = Expression.Assign(ptr, Expression.Add(parameters, Expression.Constant(i * alignment)));
                    body.Add(incrementPtr);
                }

                // Now make our parameter variable
                var sourceVar = Expression.Variable(pi.ParameterType, "p" + i);
                localVars.Add(sourceVar);

                // Create an assignment expression for this variable
                var conversionExpr = Expression.Assign(sourceVar, Expression.Call(conversionMethod, i == 0 ? parameters : (Expression)ptr));

                // Add the conversion to the body
                body.Add(conversionExpr);

                // Add the variable name to our arg list
                exprList.Add(sourceVar);
            }

            // Build the expression for calling the constructor method
            var callExpr = Expression.Assign(instance, Expression.New(constructorInfo, exprList));
            // The last expression in a block is the block's value, so the new instance, converted
            // to Object to box value types, becomes the lambda's result.
            body.Add(Expression.Convert(callExpr, typeof(Object)));

            // Make a lambda expression so we can execute this :)
            return Expression.Lambda<Func<int, IntPtr, Object>>(Expression.Block(localVars, body), length, parameters);
        }

        /*
         * This method will build the expression based on serialized method info. This method will basically
         * setup the expressions so that the arguments we have serialized turn into the appropriate CLR types
         * so that we can build the appropriate expression
         */
        public static Expression<Func<Object, int, IntPtr, IntPtr>> BuildCallMethod(MethodInfo methodInfo)
        {
            // This many bytes per parameter
            int alignment = Interop.Alignment;

            var body = new List<Expression>();
            var exprList = new List<Expression>();
            var localVars = new List<ParameterExpression>();

            // Get the declaring type
            Type declType = methodInfo.DeclaringType;

            // This would be our object that the method is to be called on
            var obj = Expression.Parameter(typeof(Object), "obj");

            // We need to perform a conversion of the first argument to the right type
            var objAsType = Expression.Convert(obj, declType);
            var instance = Expression.Variable(declType, "instance");
            localVars.Add(instance);

            // Assign the cast to our variable
            var instanceAssign = Expression.Assign(instance, objAsType);
            // The cast runs only for instance methods, where obj must be an instance of declType
            // or else an InvalidCastException is thrown; static methods, of structs too, ignore it.
            if (!methodInfo.IsStatic) body.Add(instanceAssign);

            // Length of the params
            var length = Expression.Parameter(typeof(int), "length");

            // Convert that pointer to a list of params
            var parameters = Expression.Parameter(typeof(IntPtr), "parameters");

            // Create a variable if this method has a return type
            ParameterExpression result = null;
            // Void methods get no result variable because assigning a void call is not allowed.
            if (methodInfo.ReturnType != typeof(void))
            {
                result = Expression.Variable(methodInfo.ReturnType, "result");
                localVars.Add(result);
            }

            // We'll need a pointer for incrementing through the array
            var ptr = Expression.Variable(typeof(IntPtr), "ptr");
            localVars.Add(ptr);

            // Get our parameter infos
            var pis = methodInfo.GetParameters();
            for (int i = 0; i < pis.Length; i++)
            {
                // Grab the parameter info
                var pi = pis[i];

                // Get the expression for converting from a void* to whatever type we need
                var conversionMethod = ToClrConversions(pi.ParameterType);

                // Increment the pointer by the alignment (skip the first one)
                if (i != 0)
                {
                    var incrementPtr = Expression.Assign(ptr, Expression.Add(parameters, Expression.Constant(i * alignment)));
                    body.Add(incrementPtr);
                }

                // Now make our parameter variable
                var sourceVar = Expression.Variable(pi.ParameterType, "p" + i);
                localVars.Add(sourceVar);

                // Create an assignment expression for this variable
                var conversionExpr = Expression.Assign(sourceVar, Expression.Call(conversionMethod, i == 0 ? parameters : (Expression)ptr));

                // Add the conversion to the body
                body.Add(conversionExpr);

                // Add the variable name to our arg list
                exprList.Add(sourceVar);
            }

            // Build the expression for calling the target method
            Expression callExpr;
            if (methodInfo.IsStatic)
            {
                callExpr = Expression.Call(methodInfo, exprList);
            }
            else
            {
                callExpr = Expression.Call(instance, methodInfo, exprList);
            }

            // Setup a variable for our conversion back to a void* return value
            var ret = Expression.Variable(typeof(IntPtr), "interopResult");
            localVars.Add(ret);
            // The final assignment makes interopResult the block's value, so it is what the
            // delegate returns.
            if (result != null)
            {
                // Assign the result of the method call
                var assignResult = Expression.Assign(result, callExpr);
                body.Add(assignResult);

                // We need to convert whatever we got to a void*
                var conversionBack = FromClrConversions(methodInfo.ReturnType);

                // Now perform the conversion
                var convResult = Expression.Assign(ret, Expression.Call(conversionBack, result));
                body.Add(convResult);
            }
            else
            {
                // Since there is no return value, we just make the call
                body.Add(callExpr);

                // Assign ret to Zero
                var fieldZero = typeof(IntPtr).GetField("Zero");
                // IntPtr.Zero is read as a field so the void path still ends on an IntPtr
                // expression, matching the lambda's return type.
                var retZero = Expression.Assign(ret, Expression.MakeMemberAccess(null, fieldZero));
                body.Add(retZero);
            }

            // Make a lambda expression so we can execute this :)
            return Expression.Lambda<Func<Object, int, IntPtr, IntPtr>>(Expression.Block(localVars, body), obj, length, parameters);
        }

        /*
         * Method to build an expression to define calling a CLR method asynchronously
         */
        public static Expression<Func<Object, int, IntPtr, IntPtr, Task<IntPtr>>> BuildCallMethodAsync(MethodInfo methodInfo, Type asyncReturnType)
        {
            // This many bytes per parameter
            int alignment = Interop.Alignment;

            var body = new List<Expression>();
            var exprList = new List<Expression>();
            var localVars = new List<ParameterExpression>();

            // Get the declaring type
            Type declType = methodInfo.DeclaringType;

            // This would be our object that the method is to be called on
            var obj = Expression.Parameter(typeof(Object), "obj");

            // We need to perform a conversion of the first argument to the right type
            var objAsType = Expression.Convert(obj, declType);
            var instance = Expression.Variable(declType, "instance");
            localVars.Add(instance);

            // Assign the cast to our variable
            var instanceAssign = Expression.Assign(instance, objAsType);
            if (!methodInfo.IsStatic) body.Add(instanceAssign);

            // Length of the params
            var length = Expression.Parameter(typeof(int), "length");

            // Convert that pointer to a list of params
            var parameters = Expression.Parameter(typeof(IntPtr), "parameters");

            // The payload may be passed as well
            var payload = Expression.Parameter(typeof(IntPtr), "payload");

            // This is to hold the return of the method call
            var result = Expression.Variable(methodInfo.ReturnType, "result");
            localVars.Add(result);

            // We'll need a pointer for incrementing through the array
            var ptr = Expression.Variable(typeof(IntPtr), "ptr");
            localVars.Add(ptr);

            // Get our parameter infos
            var pis = methodInfo.GetParameters();
            for (int i = 0; i < pis.Length; i++)
            {
                // Grab the parameter info
                var pi = pis[i];

                // Get the expression for converting from a void* to whatever type we need
                var conversionMethod = ToClrConversions(pi.ParameterType);

                // Increment the pointer by the alignment (skip the first one)
                if (i != 0)
                {
                    var incrementPtr = Expression.Assign(ptr, Expression.Add(parameters, Expression.Constant(i * alignment)));
                    body.Add(incrementPtr);
                }

                // Now make our parameter variable
                var sourceVar = Expression.Variable(pi.ParameterType, "p" + i);
                localVars.Add(sourceVar);

                // Create an assignment expression for this variable
                var conversionExpr = Expression.Assign(sourceVar, Expression.Call(conversionMethod, i == 0 ? parameters : (Expression)ptr));

                // Add the conversion to the body
                body.Add(conversionExpr);

                // Add the variable name to our arg list
                exprList.Add(sourceVar);
            }

            // Build the expression for calling the target method
            Expression methodCallExpr;
            if (methodInfo.IsStatic)
            {
                methodCallExpr = Expression.Call(methodInfo, exprList);
            }
            else
            {
                methodCallExpr = Expression.Call(instance, methodInfo, exprList);
            }

            // We have the task that is returned by the call
            var taskResult = Expression.Variable(typeof(Task<>).MakeGenericType(typeof(IntPtr)), "interopResult");
            localVars.Add(taskResult);
            var resultAssignment = Expression.Assign(result, methodCallExpr);
            body.Add(resultAssignment);

            // Without an async return type the task carries no value
            if (asyncReturnType == null)
            {
                // Get the helper method for converting the async result back
                var buildReturnExpression = Expression.Call(null, _asyncConvertBackVoid, result);
                var resultCallbackAssignment = Expression.Assign(taskResult, buildReturnExpression);
                body.Add(resultCallbackAssignment);
            }
            else
            {
                // Make the generic method for async conversion
                var asyncConvertBackExpr = _asyncConvertBack.MakeGenericMethod(asyncReturnType);
                // Marshal from the async result to the void* return
                var conversionBack = FromClrConversions(asyncReturnType);
                // Make a lambda to convert from the async result to the return void*
                var resultParameter = Expression.Parameter(asyncReturnType, "t");
                // The converter is lambda t => conversion(t), turning the awaited value into a
                // pointer only after the task completes.
                var convBackLambda = Expression.Lambda(Expression.Call(null, conversionBack, resultParameter), resultParameter);

                // Get the helper method for converting the async result back
                var buildReturnExpression = Expression.Call(null, asyncConvertBackExpr, result, convBackLambda);
                var resultCallbackAssignment = Expression.Assign(taskResult, buildReturnExpression);
                body.Add(resultCallbackAssignment);
            }

            // Make a lambda expression so we can execute this :)
            return Expression.Lambda<Func<Object, int, IntPtr, IntPtr, Task<IntPtr>>>(Expression.Block(localVars, body), obj, length, parameters, payload);
        }

        /*
         *  Build an expression for calling a property get in CLR
         */
        public static Expression<Func<Object, int, IntPtr, IntPtr>> BuildCallPropertyGet(PropertyInfo propertyInfo)
        {
            // This many bytes per parameter
            int alignment = Interop.Alignment;

            var body = new List<Expression>();
            var exprList = new List<Expression>();
            var localVars = new List<ParameterExpression>();

            // Get the declaring type
            Type declType = propertyInfo.DeclaringType;

            // This would be our object that the method is to be called on
            var obj = Expression.Parameter(typeof(Object), "obj");

            // We need to perform a conversion of the first argument to the right type
            var objAsType = Expression.Convert(obj, declType);
            var instance = Expression.Variable(declType, "instance");
            localVars.Add(instance);

            // Assign the cast to our variable
            var instanceAssign = Expression.Assign(instance, objAsType);
            if (!(propertyInfo.GetMethod ?? propertyInfo.SetMethod).IsStatic) body.Add(instanceAssign);

            // Length of the params
            var length = Expression.Parameter(typeof(int), "length");

            // Convert that pointer to a list of params
            var parameters = Expression.Parameter(typeof(IntPtr), "parameters");

            // Make a variable for the actual result
            var result = Expression.Variable(propertyInfo.PropertyType, "result");
            localVars.Add(result);

            // We'll need a pointer for incrementing through the array
            var ptr = Expression.Variable(typeof(IntPtr), "ptr");
            localVars.Add(ptr);

            // Make sure we received the right number of parameters
            var pis = propertyInfo.GetIndexParameters();
            var validateExpr =
                Expression.IfThen(
                    Expression.NotEqual(length, Expression.Constant(pis.Length)),
                        Expression.Throw(Expression.New(typeof(Exception).GetConstructor(new Type[] { typeof(String) }), Expression.Constant("Invalid number of parameters calling an Indexed Property", typeof(string)))));
            body.Add(validateExpr);

            // Build our indexed parameter list
            for (int i = 0; i < pis.Length; i++)
            {
                // Grab the parameter info
                var pi = pis[i];

                // Get the expression for converting from a void* to whatever type we need
                var conversionMethod = ToClrConversions(pi.ParameterType);

                // Increment the pointer by the alignment (skip the first one)
                if (i != 0)
                {
                    var incrementPtr = Expression.Assign(ptr, Expression.Add(parameters, Expression.Constant(i * alignment)));
                    body.Add(incrementPtr);
                }

                // Now make our parameter variable
                var sourceVar = Expression.Variable(pi.ParameterType, "p" + i);
                localVars.Add(sourceVar);

                // Create an assignment expression for this variable
                var conversionExpr = Expression.Assign(sourceVar, Expression.Call(conversionMethod, i == 0 ? parameters : (Expression)ptr));

                // Add the conversion to the body
                body.Add(conversionExpr);

                // Add the variable name to our arg list
                exprList.Add(sourceVar);
            }

            // Build the expression for calling the property getter
            Expression propExpr;
            // A property counts as static if either accessor is static, and in that case instance
            // is never used as the target.
            if (propertyInfo.CanRead && propertyInfo.GetMethod.IsStatic || propertyInfo.CanWrite && propertyInfo.SetMethod.IsStatic)
            {
                // Statics are a bit funny, we can't reference instance at all, throws runtime exception
                if (pis.Length != 0)
                {
                    // If this is an indexed property
                    propExpr = Expression.MakeIndex(null, propertyInfo, exprList);
                }
                else
                {
                    // Non-indexed property
                    propExpr = Expression.MakeMemberAccess(null, propertyInfo);
                }
            }
            else
            {
                // Non-static access uses the instance variable
                if (pis.Length != 0)
                {
                    // If this is an indexed property
                    propExpr = Expression.MakeIndex(instance, propertyInfo, exprList);
                }
                else
                {
                    // Non-indexed property
                    propExpr = Expression.MakeMemberAccess(instance, propertyInfo);
                }
            }

            // Setup a variable for our marshalling back to a void*
            var ret = Expression.Variable(typeof(IntPtr), "interopResult");
            localVars.Add(ret);
            var valueResult = Expression.Assign(result, propExpr);
            body.Add(valueResult);

            // We need to marshal our result back to a void*
            var conversionBack = FromClrConversions(propertyInfo.PropertyType);
            // Marshal again
            var voidResult = Expression.Assign(ret, Expression.Call(conversionBack, result));
            body.Add(voidResult);

            // Make a lambda expression so we can execute this :)
            return Expression.Lambda<Func<Object, int, IntPtr, IntPtr>>(Expression.Block(localVars, body), obj, length, parameters);
        }

        /*
         * Build an expression for calling a property set in CLR
         */
        public static Expression<Func<Object, int, IntPtr, IntPtr>> BuildCallPropertySet(PropertyInfo propertyInfo)
        {
            // This many bytes per parameter
            int alignment = Interop.Alignment;

            var body = new List<Expression>();
            var exprList = new List<Expression>();
            var localVars = new List<ParameterExpression>();

            // Get the declaring type
            Type declType = propertyInfo.DeclaringType;

            // This would be our object that the method is to be called on
            var obj = Expression.Parameter(typeof(Object), "obj");

            // We need to perform a conversion of the first argument to the right type
            var objAsType = Expression.Convert(obj, declType);
            var instance = Expression.Variable(declType, "instance");
            localVars.Add(instance);

            // Assign the cast to our variable
            var instanceAssign = Expression.Assign(instance, objAsType);
            if (!(propertyInfo.GetMethod ?? propertyInfo.SetMethod).IsStatic) body.Add(instanceAssign);

            // Length of the params
            var length = Expression.Parameter(typeof(int), "length");

            // Convert that pointer to a list of params
            var parameters = Expression.Parameter(typeof(IntPtr), "parameters");

            // We'll need a pointer for incrementing through the array
            var ptr = Expression.Variable(typeof(IntPtr), "ptr");
            localVars.Add(ptr);

            // Make sure we received the right number of parameters
            var expectedParams = Expression.Subtract(length, Expression.Constant(1, typeof(int)));
            var pis = propertyInfo.GetIndexParameters();
            var validateExpr =
                Expression.IfThen(
                    Expression.NotEqual(expectedParams, Expression.Constant(pis.Length)),
                        Expression.Throw(Expression.New(typeof(Exception).GetConstructor(new Type[] { typeof(String) }), Expression.Constant("Invalid number of parameters calling an Indexed Property", typeof(string)))));
            body.Add(validateExpr);

            // Build our indexed parameter list
            for (int i = 0; i < pis.Length; i++)
            {
                // Grab the parameter info
                var pi = pis[i];

                // Get the expression for converting from a void* to whatever type we need
                var conversionMethod = ToClrConversions(pi.ParameterType);

                // Increment the pointer by the alignment (skip the first one)
                if (i != 0)
                {
                    var incrementPtr = Expression.Assign(ptr, Expression.Add(parameters, Expression.Constant(i * alignment)));
                    body.Add(incrementPtr);
                }

                // Now make our parameter variable
                var sourceVar = Expression.Variable(pi.ParameterType, "p" + i);
                localVars.Add(sourceVar);

                // Create an assignment expression for this variable
                var conversionExpr = Expression.Assign(sourceVar, Expression.Call(conversionMethod, i == 0 ? parameters : (Expression)ptr));

                // Add the conversion to the body
                body.Add(conversionExpr);

                // Add the variable name to our arg list
                exprList.Add(sourceVar);
            }

            // Get the conversion for turning our void* into the property type we wish to set
            var conversionMethodProp = ToClrConversions(propertyInfo.PropertyType);

            // Increment the pointer to the last offset
            if (pis.Length != 0)
            {
                // The value sits in the slot after the last index, at pis.Length *
                // Interop.Alignment, e.g. offset 16 after two indexes with 8-byte slots.
                var incrementPtr = Expression.Assign(ptr, Expression.Add(parameters, Expression.Constant(pis.Length * alignment)));
                body.Add(incrementPtr);
            }

            // Now make our parameter variable
            var valueVar = Expression.Variable(propertyInfo.PropertyType, "value");
            localVars.Add(valueVar);

            // Create an assignment expression for this variable
            var conversionExprValue = Expression.Assign(valueVar, Expression.Call(conversionMethodProp, pis.Length == 0 ? parameters : (Expression)ptr));
            body.Add(conversionExprValue);

            // Build the expression for calling the property setter
            Expression propExpr;
            if (propertyInfo.CanRead && propertyInfo.GetMethod.IsStatic || propertyInfo.CanWrite && propertyInfo.SetMethod.IsStatic)
            {
                // Statics are a bit funny, we can't reference instance at all, throws runtime exception
                if (pis.Length != 0)
                {
                    // If this is an indexed property
                    propExpr = Expression.MakeIndex(null, propertyInfo, exprList);
                }
                else
                {
                    // Non-indexed property
                    propExpr = Expression.MakeMemberAccess(null, propertyInfo);
                }
            }
            else
            {
                // Non-static access uses the instance variable
                if (pis.Length != 0)
                {
                    // If this is an indexed property
                    propExpr = Expression.MakeIndex(instance, propertyInfo, exprList);
                }
                else
                {
                    // Non-indexed property
                    propExpr = Expression.MakeMemberAccess(instance, propertyInfo);
                }
            }

            // Now after we set the value
            var setExpr = Expression.Assign(propExpr, valueVar);
            body.Add(setExpr);

            // Setup a variable for our conversion back to a void* return value
            var ret = Expression.Variable(typeof(IntPtr), "interopResult");
            localVars.Add(ret);
            var fieldZero = typeof(IntPtr).GetField("Zero");
            var retZero = Expression.Assign(ret, Expression.MakeMemberAccess(null, fieldZero));
            // Setters always return a zero pointer, keeping the same delegate shape as the getter.
            body.Add(retZero);

            // Make a lambda expression so we can execute this :)
            return Expression.Lambda<Func<Object, int, IntPtr, IntPtr>>(Expression.Block(localVars, body), obj, length, parameters);
        }

        /*
         * This is where things get serious... Make a lambda expression for generic event handlers
         */
        public static LambdaExpression BuildEventInvoke(EventInfo eventInfo, ParameterExpression promisePtrInput, ParameterExpression callbackPtrInput)
        {
            Type marshalType = typeof(System.Runtime.InteropServices.Marshal);
            MethodInfo invokeMethod = eventInfo.EventHandlerType.GetMethod("Invoke");

            // Our local variable list as well as the expression list in our block of code
            var localVars = new List<ParameterExpression>();
            var exprBlock = new List<Expression>();

            // Our parameters
            var parameters = new List<ParameterExpression>();

            // Getting our GetDelegateForFunctionPointer method
            var getDelegate = marshalType
                .GetMethods()
                .Where(m => m.Name == "GetDelegateForFunctionPointer" &&
                            m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IntPtr) }))
                .FirstOrDefault()
                .MakeGenericMethod(new Type[] { typeof(Mapper.InvokeMethodAsyncCallback) });
            // The function pointer is turned into a delegate each time the handler runs, not once
            // when it is built.
            var delegateExpr = Expression.Call(getDelegate, callbackPtrInput);
            var callbackVar = Expression.Variable(typeof(Mapper.InvokeMethodAsyncCallback), "callback");
            var invokeCallback = typeof(Mapper.InvokeMethodAsyncCallback).GetMethod("Invoke");

            var callbackAssign = Expression.Assign(callbackVar, delegateExpr);
            localVars.Add(callbackVar);
            exprBlock.Add(callbackAssign);

            // The parameters to the event
            var invokeParams = invokeMethod.GetParameters();

            // Let's allocate a chunk of memory large enough for this call
            var allocMemory = Expression.Call(marshalType.GetMethod("AllocHGlobal", new Type[] { typeof(int) }),
                Expression.Multiply(Expression.Constant(Interop.Alignment, typeof(int)), Expression.Constant(invokeParams.Length, typeof(int))));
            var resultPtr = Expression.Variable(typeof(IntPtr), "resultPtr");
            localVars.Add(resultPtr);
            var assignResultPtr = Expression.Assign(resultPtr, allocMemory);
            exprBlock.Add(assignResultPtr);

            // The method for copying our parameters
            var writeToPointer = marshalType.GetMethod("WriteIntPtr", new Type[] { typeof(IntPtr), typeof(int), typeof(IntPtr) });
            int index = 0;
            var argPtr = Expression.Parameter(typeof(IntPtr), "argPtr");
            localVars.Add(argPtr);
            foreach (var param in invokeParams)
            {
                // Make our parameter
                var arg = Expression.Parameter(param.ParameterType, param.Name);
                parameters.Add(arg);

                // Get our conversion method
                var conv = FromClrConversions(param.ParameterType);
                // Each event argument goes through FromClrConversions, so scalars get their own
                // block and other values become registered references; the slot then holds that
                // pointer.
                var assignArgToPtr = Expression.Assign(argPtr, Expression.Call(conv, arg));
                exprBlock.Add(assignArgToPtr);

                // Build our expression... note for the first arg we don't increment the pointer
                Expression argConversion;
                if (index == 0)
                {
                    argConversion = Expression.Call(writeToPointer, resultPtr, Expression.Constant(0), argPtr);
                }
                else
                {
                    // Argument i is written at i * Alignment, the same slot layout that incoming
                    // calls use.
                    argConversion = Expression.Call(writeToPointer, resultPtr, Expression.Multiply(Expression.Constant(Interop.Alignment, typeof(int)), Expression.Constant(index, typeof(int))), argPtr);
                }
                exprBlock.Add(argConversion);
                ++index;
            }

            // Make the expression to call our general function pointer
            // Promise, ArgsPtr, Payload (empty)
            var invokeCallbackExpr = Expression.Call(callbackVar, invokeCallback, promisePtrInput, resultPtr,
                Expression.Constant(IntPtr.Zero, typeof(IntPtr)));
            exprBlock.Add(invokeCallbackExpr);

            var methodBody = Expression.Block(localVars, exprBlock);
            // The lambda is typed as the event's own delegate type so AddEventHandler accepts it;
            // parameters match Invoke in order and name.
            return Expression.Lambda(eventInfo.EventHandlerType, methodBody, parameters);
        }

        /*
         * This is where things get serious... Make a lambda expression for generic event handlers
         */
        public static LambdaExpression BuildEventInvoke(EventInfo eventInfo, IntPtr promisePtr, IntPtr callbackPtr)
        {
            Type marshalType = typeof(System.Runtime.InteropServices.Marshal);
            MethodInfo invokeMethod = eventInfo.EventHandlerType.GetMethod("Invoke");

            // Our local variable list as well as the expression list in our block of code
            var localVars = new List<ParameterExpression>();
            var exprBlock = new List<Expression>();

            // Our parameters
            var parameters = new List<ParameterExpression>();

            // Pointers to our promise and our callback
            var promisePtrExpr = Expression.Constant(promisePtr, typeof(IntPtr));
            var callbackPtrExpr = Expression.Constant(callbackPtr, typeof(IntPtr));

            // Getting our GetDelegateForFunctionPointer method
            var getDelegate = marshalType
                .GetMethods()
                .Where(m => m.Name == "GetDelegateForFunctionPointer" &&
                            m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IntPtr) }))
                .FirstOrDefault()
                .MakeGenericMethod(new Type[] { typeof(Mapper.InvokeMethodAsyncCallback) });
            var delegateExpr = Expression.Call(getDelegate, callbackPtrExpr);
            var callbackVar = Expression.Variable(typeof(Mapper.InvokeMethodAsyncCallback), "callback");
            var invokeCallback = typeof(Mapper.InvokeMethodAsyncCallback).GetMethod("Invoke");

            var callbackAssign = Expression.Assign(callbackVar, delegateExpr);
            localVars.Add(callbackVar);
            exprBlock.Add(callbackAssign);

            // The parameters to the event
            var invokeParams = invokeMethod.GetParameters();

            // Let's allocate a chunk of memory large enough for this call
            var allocMemory = Expression.Call(marshalType.GetMethod("AllocHGlobal", new Type[] { typeof(int) }),
                Expression.Multiply(Expression.Constant(Interop.Alignment, typeof(int)), Expression.Constant(invokeParams.Length, typeof(int))));
            var resultPtr = Expression.Variable(typeof(IntPtr), "resultPtr");
            localVars.Add(resultPtr);
            var assignResultPtr = Expression.Assign(resultPtr, allocMemory);
            exprBlock.Add(assignResultPtr);

            // The method for copying our parameters
            var writeToPointer = marshalType.GetMethod("WriteIntPtr", new Type[] { typeof(IntPtr), typeof(int), typeof(IntPtr) });
            int index = 0;
            var argPtr = Expression.Parameter(typeof(IntPtr), "argPtr");
            localVars.Add(argPtr);
            foreach (var param in invokeParams)
            {
                // Make our parameter
                var arg = Expression.Parameter(param.ParameterType, param.Name);
                parameters.Add(arg);

                // Get our conversion method
                var conv = FromClrConversions(param.ParameterType);
                var assignArgToPtr = Expression.Assign(argPtr, Expression.Call(conv, arg));
                exprBlock.Add(assignArgToPtr);

                // Build our expression... note for the first arg we don't increment the pointer
                Expression argConversion;
                if (index == 0)
                {
                    argConversion = Expression.Call(writeToPointer, resultPtr, Expression.Constant(0), argPtr);
                }
                else
                {
                    argConversion = Expression.Call(writeToPointer, resultPtr, Expression.Multiply(Expression.Constant(Interop.Alignment, typeof(int)), Expression.Constant(index, typeof(int))), argPtr);
                }
                exprBlock.Add(argConversion);
                ++index;
            }

            // Make the expression to call our general function pointer
            // Promise, ArgsPtr, Payload (empty)
            var invokeCallbackExpr = Expression.Call(callbackVar, invokeCallback, promisePtrExpr, resultPtr,
                Expression.Constant(IntPtr.Zero, typeof(IntPtr)));
            exprBlock.Add(invokeCallbackExpr);

            var methodBody = Expression.Block(localVars, exprBlock);
            return Expression.Lambda(eventInfo.EventHandlerType, methodBody, parameters);
        }

        /*
         * This is where things get serious... Make a lambda expression for generic event handlers
         */
        public static Expression<Action<Object, IntPtr, IntPtr>> BuildEventSubscribe(EventInfo eventInfo)
        {
            var body = new List<Expression>();
            var parameters = new List<ParameterExpression>();
            var localVars = new List<ParameterExpression>();

            // Get the declaring type
            Type declType = eventInfo.DeclaringType;

            // This would be our object that the method is to be called on
            var obj = Expression.Parameter(typeof(Object), "obj");

            // We need to perform a conversion of the first argument to the right type
            var objAsType = Expression.Convert(obj, declType);
            var instance = Expression.Variable(declType, "instance");
            localVars.Add(instance);

            // Assign the cast to our variable
            var instanceAssign = Expression.Assign(instance, objAsType);
            body.Add(instanceAssign);

            // Add the promise and callback parameters
            var promisePtr = Expression.Parameter(typeof(IntPtr), "promisePtr");
            var callbackPtr = Expression.Parameter(typeof(IntPtr), "callbackPtr");
            parameters.Add(obj);
            parameters.Add(promisePtr);
            parameters.Add(callbackPtr);

            // Our event invoke body for resolving the promise from javascript
            var eventInvokeBuild = BuildEventInvoke(eventInfo, promisePtr, callbackPtr);

            // Build the expression for adding the event handler
            var eventInfoExpr = Expression.Constant(eventInfo);
            // Adding through EventInfo.AddEventHandler works for any event signature without
            // binding to the add accessor directly.
            var addHandlerMethod = typeof(EventInfo).GetMethod("AddEventHandler");
            var addHandlerExpr = Expression.Call(eventInfoExpr, addHandlerMethod, instance,
                eventInvokeBuild);
            body.Add(addHandlerExpr);

            // Make a lambda expression so we can execute this :)
            return Expression.Lambda<Action<Object, IntPtr, IntPtr>>(Expression.Block(localVars, body),
                parameters);
        }

        /* Helper method for getting conversions to CLR types */
        public static MethodInfo ToClrConversions(Type type)
        {
            // The indexer throws KeyNotFoundException for any parameter type other than bool, int,
            // double and string, so a build fails up front for unsupported argument types.
            return _toClrConversions[type];
        }

        /* Helper method for getting conversions from CLR types (very few cases, we mostly cheat here) */
        public static MethodInfo FromClrConversions(Type type)
        {
            MethodInfo conv;
            // Unlike ToClrConversions, an unknown type never throws here; it falls back to
            // WriteObject made for that type, which boxes the value and returns a reference.
            if (_fromClrConversions.TryGetValue(type, out conv))
                return conv;
            // We're boxing it
            return _writeObject.MakeGenericMethod(type);
        }

        /* Helper method for making async conversion back to JS */
        public static async Task<IntPtr> AsyncConvertBack<T>(Task<T> task, Func<T, IntPtr> convert)
        {
            // Exceptions from the task propagate through the returned task, and convert only runs
            // after a successful completion.
            var result = await task;
            return convert(result);
        }

        /* Method for making a parameter signature with no return value (Action rather than Func) */
        public static async Task<IntPtr> AsyncConvertBackVoid(Task task)
        {
            // The task's outcome is kept, and a completed void call resolves to a zero pointer,
            // like the synchronous void path.
            await task;
            return IntPtr.Zero;
        }

        /*
         * This method builds a conversion expression for each parameter of a method
         */
        private static IList<Tuple<ParameterInfo, MethodCallExpression>> GetConversionExpressions(MethodInfo method)
        {
            var result = new List<Tuple<ParameterInfo, MethodCallExpression>>();

            var parameters = method.GetParameters();

            foreach (var parameter in parameters)
            {
                // Each parameter needs a to-CLR conversion, so an unsupported type throws here
                // just as it does in the builders.
                var convertToClr = ToClrConversions(parameter.ParameterType);
                var exprForParam = ExpressionsHelper.GetExpressionFor(
                    typeof(IntPtr), convertToClr, parameter.Name);

                var tmp = Tuple.Create(parameter, exprForParam);
                result.Add(tmp);
            }

            return result;
        }

        /* Read a boolean value at ptr + 0 */
        public static bool ReadBool(IntPtr ptr)
        {
            // Each argument slot holds a pointer to the value, not the value itself, so the slot
            // is dereferenced first and only one byte is then tested; any non-zero byte reads as
            // true.
            ptr = Marshal.ReadIntPtr(ptr);
            return Marshal.ReadByte(ptr) != 0;
        }

        /* Read a 32-bit integer value at ptr + 0 */
        public static int ReadInt32(IntPtr ptr)
        {
            // The slot is dereferenced to reach the value; only four bytes are read there even
            // though WriteInt32 writes eight.
            ptr = Marshal.ReadIntPtr(ptr);
            return Marshal.ReadInt32(ptr);
        }

        /* Read a floating point value at ptr + 0 */
        public static double ReadNumber(IntPtr ptr)
        {
            // Marshal.Copy into a one-element array reads eight bytes as a double without an
            // unsafe pointer cast.
            ptr = Marshal.ReadIntPtr(ptr);
            double[] result = new double[1];
            Marshal.Copy(ptr, result, 0, 1);
            return result[0];
        }

        /* Read a string at ptr + 0 */
        public static string ReadString(IntPtr ptr)
        {
            // The slot points to a two-field record: a 64-bit character count at offset 0 and a
            // pointer to UTF-16 characters at offset 8, the same layout WriteString produces.
            ptr = Marshal.ReadIntPtr(ptr);
            var length = Marshal.ReadInt64(ptr);
            var strPtr = Marshal.ReadIntPtr(ptr, Interop.Alignment);
            // The count is in UTF-16 code units, not bytes; a count beyond int range is truncated
            // by the cast.
            return Marshal.PtrToStringUni(strPtr, (int)length);
        }

        /* Write 64-bit boolean to void* */
        public static IntPtr WriteBool(bool val)
        {
            // Every scalar result gets its own Interop.Alignment-sized block from the unmanaged
            // heap; nothing here frees it, so whoever receives the pointer owns it.
            var ptr = Marshal.AllocHGlobal(Interop.Alignment);

            // A full 64-bit value is written, so true becomes 1 in the whole slot and a reader may
            // use either the low byte or the whole word.
            Marshal.WriteInt64(ptr, val ? 1 : 0);

            return ptr;
        }

        /* Write a 32-bit integer to void* */
        public static IntPtr WriteInt32(Int32 val)
        {
            var ptr = Marshal.AllocHGlobal(Interop.Alignment);

            // The int is sign-extended to 64 bits, so -1 fills all eight bytes; WriteObject
            // depends on this and overwrites the upper four bytes afterwards.
            Marshal.WriteInt64(ptr, val);
            return ptr;
        }

        /* Write a double to a void* */
        public static IntPtr WriteNumber(Double val)
        {
            var ptr = Marshal.AllocHGlobal(Interop.Alignment);

            Marshal.Copy(new double[] { val }, 0, ptr, 1);
            return ptr;
        }

        /* Write a string to void* */
        public static IntPtr WriteString(String str)
        {
            // Two slots are reserved: the length at offset 0 and the character pointer at offset
            // 8, matching what ReadString expects.
            var ptr = Marshal.AllocHGlobal(Interop.Alignment * 2);
            if (str == null)
            {
                // Null goes out as length 0 with a zero pointer, so the reader can tell it apart
                // from an empty string only by that pointer.
                Marshal.WriteInt64(ptr, 0);
                Marshal.WriteIntPtr(ptr + Interop.Alignment, IntPtr.Zero);
            }
            else
            {
                Marshal.WriteInt64(ptr, str.Length);
                // StringToHGlobalUni makes a second unmanaged block that is separate from ptr;
                // both blocks belong to the receiver.
                Marshal.WriteIntPtr(ptr + Interop.Alignment, Marshal.StringToHGlobalUni(str));
            }
            return ptr;
        }

        /* Write an Object to void* */
        public static IntPtr WriteObject<T>(T obj)
        {
            // This is where things get fun... We should pass a reference to our object to javascript
            if (obj == null)
            {
                // Null objects go out as a zero pointer rather than a registered reference.
                return IntPtr.Zero;
            }

            // We're actually going to pass our CLR type as a reference
            var type = obj.GetType();
            // The loadable type name is the key used to look up runtime info, so instances of one
            // type share the same Rid.
            var typeString = type.ToLoadableString(true);
            var rtInfo = Dispatcher.Instance.GetRuntimeInfo(typeString);

            // Add or update our instance source
            var index = rtInfo.AddOrUpdate(obj);
            // AddOrUpdate registers the instance and returns its index; the receiver needs both
            // the index and Rid to find the object again.
            var runtimeId = rtInfo.Rid;

            // Write the index and then the runtime id as 32-bit integers
            IntPtr ptr = WriteInt32(index);
            Marshal.WriteInt32(ptr + 4, runtimeId);
            return ptr;
        }

        /* Write a null value for type 'void' */
        public static IntPtr WriteNull()
        {
            // Void returns map to a zero pointer, so no memory needs freeing.
            return IntPtr.Zero;
        }
    }
}
