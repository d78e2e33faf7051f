/*
 * Checks the Windsor wiring that the library's Castle.config supplies, using sample components
 * registered by a second test config. It covers the logging interceptors' output and exception
 * wrapping, the configured activator's handling of a failing constructor, and whether
 * CastleConfigVerifier accepts the library config and reports on a broken one.
 */
using System;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Castle;
using Autodesk.Social.Core;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public interface ISampleService
    {
        string Echo(string text);
        void Fail(string text);
    }

    public class SampleService : ISampleService
    {
        public string Echo(string text)
        {
            return "echo " + text;
        }

        public void Fail(string text)
        {
            throw new InvalidOperationException(text);
        }
    }

    /// <summary>
    /// Its constructor always throws, so resolving it shows which exception the container lets
    /// through to the caller.
    /// </summary>
    public class ThrowingSample
    {
        public ThrowingSample()
        {
            throw new InvalidOperationException("ThrowingSample constructor failed");
        }
    }

    public class CastleContainerTests
    {
        /// <summary>
        /// A container built from the library's Castle.config and the tests' own components.
        /// </summary>
        private static IWindsorContainer CreateContainer()
        {
            // Built per test rather than through CastleClassFactory's shared instance, so each
            // test can add CastleTestComponents.config and dispose the container when done.
            IWindsorContainer container = new WindsorContainer();
            container.Install(Configuration.FromXmlFile(Path.Combine(AppContext.BaseDirectory, "Castle.config")),
                Configuration.FromXmlFile(Path.Combine(AppContext.BaseDirectory, "CastleTestComponents.config")));
            return container;
        }

        [Fact]
        public void InterceptorsLogTheCallsOfAContainersComponent()
        {
            // A fresh tag in every argument ties each looked-up trace line to this run's call and
            // not to output from another test.
            string tag = Guid.NewGuid().ToString("N");
            using (IWindsorContainer container = CreateContainer())
            using (TraceCapture capture = new TraceCapture())
            {
                ISampleService methodLogged = container.Resolve<ISampleService>("MethodLoggedSample");
                Assert.Equal("echo m" + tag, methodLogged.Echo("m" + tag));
                Assert.Contains("Details: String Echo (text = m" + tag + ")", capture.LineWith("Details: String Echo (text = m" + tag));
                Assert.NotNull(capture.LineWith("BlockStart: SampleService.Echo"));
                Assert.Contains("ReturnType = String ReturnValue = echo m" + tag, capture.LineWith("ReturnValue = echo m" + tag));
                Assert.NotNull(capture.LineWith("BlockEnd: SampleService.Echo"));

                // The caller sees a CoreException whose inner exception is the original
                // InvalidOperationException, the shape that CoreException.WrapAndRethrowException
                // produces.
                CoreException wrapped = Assert.Throws<CoreException>(() => methodLogged.Fail("f" + tag));
                Assert.IsType<InvalidOperationException>(wrapped.InnerException);
                Assert.NotNull(capture.LineWith("Exception: (InvalidOperationException, f" + tag + ")"));

                // The second interceptor logs in another format: the method's full type name,
                // Arguments=[...] with the argument values, and ReturnType=System.String. This
                // matches what ArgumentFormatter gives for a string: its type's FullName and its
                // ToString value.
                ISampleService socialLogged = container.Resolve<ISampleService>("SocialLoggedSample");
                Assert.Equal("echo s" + tag, socialLogged.Echo("s" + tag));
                string method = typeof(SampleService).FullName + ".Echo";
                Assert.Contains("BlockStart: " + method + " Arguments=[s" + tag + "]", capture.LineWith("Arguments=[s" + tag));
                Assert.Contains("BlockEnd: " + method + " ReturnType=System.String ReturnValue=echo s" + tag,
                    capture.LineWith("ReturnValue=echo s" + tag));
            }
        }

        [Fact]
        public void ConfiguredActivatorSurfacesTheConstructorsException()
        {
            using (IWindsorContainer container = CreateContainer())
            {
                // The constructor's own exception, with its message, is expected here rather than
                // a container exception wrapped around it.
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => container.Resolve<ThrowingSample>());
                Assert.Equal("ThrowingSample constructor failed", e.Message);
            }
        }

        [Fact]
        public void ConfigVerifierPassesTheLibraryConfigAndReportsAMissingType()
        {
            // Passing means the constructor returns without throwing, since the verifier does its
            // check while being built.
            new CastleConfigVerifier(AppContext.BaseDirectory, "Castle.config");

            string folder = Path.Combine(Path.GetTempPath(), "CastleConfigVerifier." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The library assembly is copied into the folder handed to the verifier, so the
                // only fault in Broken.config is the type name NoSuchLogger.
                string library = typeof(CastleConfigVerifier).Assembly.Location;
                File.Copy(library, Path.Combine(folder, Path.GetFileName(library)));
                File.WriteAllText(Path.Combine(folder, "Broken.config"),
                    "<configuration><components><component id=\"Broken\" type=\"" +
                    "Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging.NoSuchLogger, RS.Enterprise.Common.ClientServer\" />" +
                    "</components></configuration>");

                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new CastleConfigVerifier(folder, "Broken.config"));
                // The message is expected to quote the offending component element and to name the
                // type that did not resolve.
                Assert.Contains("<component id=\"Broken\" type=", e.Message);
                Assert.Contains("Type not found: Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging.NoSuchLogger", e.Message);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
