/*
 * Logs each intercepted call through LogUtils in a fixed sequence: a BlockStart line, a Details
 * line with the return type, the method name and each parameter's name and value, then the call
 * itself, any exception, the return value for non-void methods, and a BlockEnd line. Castle calls
 * Intercept in place of the target method, and the real method runs only when Intercept calls
 * invocation.Proceed.
 */
using System;
using System.Reflection;
using Castle.DynamicProxy;
using Autodesk.Social.Core;

//Castle interceptor that logs some information about intercepted method calls at runtime.
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging
{
    /// <summary>
    /// Interceptor that logs method execution before, after, and on exception
    /// </summary>
    public class MethodLoggingInterceptor : IInterceptor
    {
        public MethodLoggingInterceptor()
        {
        }

        public void Intercept(IInvocation invocation)
        {
            // The name uses the target object's short type name, so a call to Add on a Calculator
            // object logs "BlockStart: Calculator.Add".
            string methodName = string.Format("{0}.{1}", invocation.InvocationTarget.GetType().Name, invocation.Method.Name);
            LogUtils.logInfo("BlockStart: " + methodName);

            MethodInfo methodInfo = invocation.Method;

            #region Log arguments
            System.Text.StringBuilder debuggingInfoToLog = new System.Text.StringBuilder("Details: ");
            
            debuggingInfoToLog.AppendFormat("{0} {1} (", methodInfo.ReturnParameter.ParameterType.Name, invocation.Method.Name);

            object[] methodArguments = invocation.Arguments;
            if (methodArguments != null && methodArguments.Length > 0)
            {
                ParameterInfo[] methodParameter = methodInfo.GetParameters();
                if(methodParameter.Length < methodArguments.Length)
                {
                    LogUtils.LogMessage(string.Format("{0} get {1} arguments while it only need {2}!", invocation.Method.Name, methodArguments.Length, methodParameter.Length));
                }

                // The loop runs over declared parameters, not arguments, so surplus arguments
                // appear only in the message above and are never listed. A comma follows every
                // entry but the last, so int Add(int a, int b) called with 2 and 3 yields
                // "Details: Int32 Add (a = 2,b = 3)".
                for (int argumentIndex = 0; argumentIndex < methodParameter.Length; argumentIndex++)
                {
                    if (argumentIndex < methodArguments.Length)
                    {
                        debuggingInfoToLog.AppendFormat("{0} = {1}{2}", methodParameter[argumentIndex].Name, methodArguments[argumentIndex] != null ? methodArguments[argumentIndex].ToString() : "null", argumentIndex != methodParameter.Length - 1 ? "," : string.Empty);
                    }
                    else
                    {
                        debuggingInfoToLog.AppendFormat("{0} = {1}{2}", methodParameter[argumentIndex].Name, "undefined value", argumentIndex != methodParameter.Length - 1 ? "," : string.Empty);
                    }
                }
            }

            

            LogUtils.logInfo(debuggingInfoToLog.Append(")").ToString());
            #endregion

            try
            {
                invocation.Proceed();
            }
            catch (System.Exception e)
            {
                LogUtils.logException(e);
                // The exception is written to the log before it is passed to
                // CoreException.WrapAndRethrowException.
                Social.Core.CoreException.WrapAndRethrowException(e);
            }
            finally
            {         
                // The finally block also runs after an exception, so a non-void method that threw
                // still gets a ReturnValue line, and every call ends with BlockEnd.
                if (methodInfo.ReturnParameter.ParameterType != typeof(void) )
                {
                    LogUtils.logInfo(string.Format("ReturnType = {0} ReturnValue = {1}", methodInfo.ReturnParameter.ParameterType.Name, invocation.ReturnValue != null ? invocation.ReturnValue.ToString() : "null"));
                }
                LogUtils.logInfo("BlockEnd: " + methodName);  
            }
        }
    }
}
