/*
 * Castle facility that hooks the kernel's model-created event. For each component whose
 * configuration carries an "activator" attribute, it sets the named type as that component's
 * custom activator; components without configuration are left unchanged.
 */
using System;

using Castle.Core;
using Castle.MicroKernel.Facilities;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Castle
{
    /// <summary>
    /// This facility overrides the component activator with the one 
    /// specified in the configuration file
    /// </summary>
    public class CastleActivatorConfigFacility : AbstractFacility
    {
        protected override void Init()
        {
            Kernel.ComponentModelCreated += OnModelCreated;
        }

        private void OnModelCreated(ComponentModel model)
        {
            if (model.Configuration == null)
            {
                return;
            }

            var customComponentActivator = model.Configuration.Attributes["activator"];
            if (customComponentActivator != null)
            {
                // Resolution throws on an unknown name and ignores case.
                model.CustomComponentActivator = Type.GetType(customComponentActivator, true, true);
            }
        }
    }
}
