using NUnit.Framework;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace BraroNia.Network
{
	/// <summary>
	/// Starts the stand-in of stubs/Dispatcher in-process before the tests and stops it after.
	/// </summary>
	[SetUpFixture]
	class StubServerFixture
	{
		WebApplication app;

		[OneTimeSetUp]
		public void StartStub()
		{
			app = DispatcherStub.Build(new string[0]);
			app.Start();
		}

		[OneTimeTearDown]
		public void StopStub()
		{
			app.StopAsync().Wait();
		}
	}
}
