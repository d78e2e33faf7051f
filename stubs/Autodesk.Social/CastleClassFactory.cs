// Stand-in for the Autodesk Social Core framework (Autodesk.Social.Core.InversionOfControl), which is not part of
// this project: one Windsor container built from the library's Castle XML file (Castle.config beside the program).
using System;
using System.Collections.Generic;
using System.IO;
using Castle.MicroKernel;
using Castle.Windsor;
using Castle.Windsor.Installer;

namespace Autodesk.Social.Core.InversionOfControl
{
    public class CastleClassFactory
    {
        public const string ConfigFileName = "Castle.config";

        private static readonly Lazy<CastleClassFactory> sInstance =
            new Lazy<CastleClassFactory>(() => new CastleClassFactory());

        private readonly IWindsorContainer mContainer;

        private CastleClassFactory()
        {
            mContainer = new WindsorContainer();
            mContainer.Install(Configuration.FromXmlFile(Path.Combine(AppContext.BaseDirectory, ConfigFileName)));
        }

        public static CastleClassFactory Instance
        {
            get { return sInstance.Value; }
        }

        public T Resolve<T>()
        {
            return mContainer.Resolve<T>();
        }

        public T Resolve<T>(IDictionary<string, object> namedArgs)
        {
            return mContainer.Resolve<T>(new Arguments().AddNamed(namedArgs));
        }

        public void Release(object instance)
        {
            // the kernel ignores an instance that it does not track
            mContainer.Release(instance);
        }
    }
}
