using System;
using Castle.DynamicProxy;
using Autodesk.Social.Core.Implementation.Logging;
using System.ComponentModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging
{
    /// <summary>
    /// Interceptor that wraps exceptions with the contingency for logging to an ILogger object.
    /// It is assumed that the ILogger has been registered in the Windsor Container.
    /// </summary>
    public class SocialLoggingInterceptor : IInterceptor
    {
        private readonly IArgumentFormatter _argumentFormatter;

        public SocialLoggingInterceptor(IArgumentFormatter argumentFormatter)
        {
            _argumentFormatter = argumentFormatter;
        }

        /// <summary>
        /// Interceptor function
        /// </summary>
        /// <param name="invocation"></param>
        public void Intercept(IInvocation invocation)
        {
            // Resolved on every call; a null logger means the call proceeds without any logging.
            ILogger logger = Autodesk.Social.Core.InversionOfControl.CastleClassFactory.Instance.Resolve<ILogger>();
            if (logger == null)
            {
                // protect in case of logger issues
                invocation.Proceed();
                return;
            }

            string methodName = invocation.TargetType.FullName + "." + invocation.Method.Name;
            // Arguments are formatted before the call, so they show the values on entry.
            string arguments = _argumentFormatter.GetArgumentLogOutput(invocation.Arguments);
            logger.LogInfo(string.Format("BlockStart: {0} Arguments=[{1}]", methodName, arguments));

            try
            {
                invocation.Proceed();
            }
            catch (Exception e)
            {
                logger.LogError("BlockError: " + e);
                // Rethrows with the original stack. The finally block still writes BlockEnd after
                // the BlockError line.
                throw;
            }
            finally
            {
                object returnedValue = invocation.ReturnValue;
                // A non-null return value is logged at debug level; a null or void result is
                // logged at info level.
                if (invocation.ReturnValue != null)
                {   
                    //if the argument doesn't have ToString.
                    OutputData outputData = _argumentFormatter.GetOutputDataForObject(returnedValue);
                    logger.LogDebug(string.Format("BlockEnd: {0} ReturnType={1} ReturnValue={2}", methodName, outputData.OutputType, outputData.OutputValue));
                }
                else
                {
                    logger.LogInfo("BlockEnd: " +methodName);
                }
            }
        }
    }
}
