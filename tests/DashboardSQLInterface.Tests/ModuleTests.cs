/*
 * Tests that ModuleLoadExceptionHandlerException prints both the primary and the nested exception
 * and keeps both through a serialization round trip. They also test that a handler added to the
 * uninitializer singleton runs when that singleton's exit handler is invoked through reflection.
 */
namespace DashboardSQLInterface.Tests
{
    public class ModuleTests
    {
        [Xunit.Fact]
        public void LoadFailureReportShowsAndCarriesBothExceptions()
        {
            b.ModuleLoadExceptionHandlerException exception = new b.ModuleLoadExceptionHandlerException("load failed", new System.InvalidOperationException("primary"), new System.ArgumentException("nested"));

            Xunit.Assert.Equal("\nb.ModuleLoadExceptionHandlerException: load failed\n--- Start of primary exception ---\nSystem.InvalidOperationException: primary\n--- End of primary exception ---\n\n--- Start of nested exception ---\nSystem.ArgumentException: nested\n--- End of nested exception ---\n", exception.ToString());

            System.Runtime.Serialization.SerializationInfo info = new System.Runtime.Serialization.SerializationInfo(exception.GetType(), new System.Runtime.Serialization.FormatterConverter());
            System.Runtime.Serialization.StreamingContext context = new System.Runtime.Serialization.StreamingContext();
#pragma warning disable SYSLIB0051
            // GetObjectData is obsolete in current .NET, so its warning is silenced just around
            // this call.
            exception.GetObjectData(info, context);
#pragma warning restore SYSLIB0051
            // The serialization constructor is not public, so it is found with
            // BindingFlags.NonPublic. The primary exception comes back as InnerException and the
            // nested one as NestedException.
            b.ModuleLoadExceptionHandlerException copy = (b.ModuleLoadExceptionHandlerException)System.Activator.CreateInstance(exception.GetType(), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { info, context }, null);
            Xunit.Assert.Equal("nested", copy.NestedException.Message);
            Xunit.Assert.Equal("primary", copy.InnerException.Message);
        }

        [Xunit.Fact]
        public void ExitRunsTheAddedHandler()
        {
            bool ran = false;
            // The handler is added to a process-wide singleton, so it stays registered after this
            // test ends.
            b.ModuleUninitializer._ModuleUninitializer.AddHandler((source, arguments) => ran = true);

            // the process cannot exit inside a test: call the handler that the singleton hooks to ProcessExit
            typeof(b.ModuleUninitializer).GetMethod("SingletonDomainUnload", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(b.ModuleUninitializer._ModuleUninitializer, new object[] { null, System.EventArgs.Empty });

            Xunit.Assert.True(ran);
        }
    }
}
