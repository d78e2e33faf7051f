/*
 * Creates Castle Windsor components the way the default activator does. When creation fails, it
 * rethrows the exception that the container wrapped, so callers that resolve a component catch the
 * constructor's own exception type instead of the container's wrapper.
 */
using System;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.ComponentActivator;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Castle
{
    public class CastleExceptionHandlerActivator : DefaultComponentActivator
    {
        public CastleExceptionHandlerActivator(ComponentModel model, IKernelInternal kernel, ComponentInstanceDelegate onCreation, ComponentInstanceDelegate onDestruction)
            : base(model, kernel, onCreation, onDestruction)
        {
        }

        ///  Constructs an instance of the requested component using the
        ///  given constructor and arguments.
        protected override object CreateInstance( CreationContext context , ConstructorCandidate constructor , object[] arguments ) {
            try {
                return base.CreateInstance( context , constructor , arguments );
            } catch( Exception createException ) {
                var innerException = createException.InnerException;
                // Windsor 6 wraps the constructor's exception once (no TargetInvocationException in between)
                if( null != innerException ) {
                    throw innerException;
                }
                // With no inner exception, the caught exception is rethrown unchanged with its
                // original stack trace.
                throw;
            }
        }

    }
}
