using NUnit.Framework;
using System;
using System.Net;
using System.Security.Policy;
using System.Threading;
using System.Collections.Generic;

namespace BraroNia.Network
{
	/// <summary>
	/// Needs a local server on port 8081 with /verify, /infinite, /sleep and /helloworld endpoints.
	/// </summary>
	[TestFixture]
	class HttpClientTest
	{
		const string uri = "http://localhost:8081";

		[SetUp]
		public void SetUp()
		{
			// Reduce the maximum amount of connections to the same host at the same time from 2 to 1.
			// With 2 the test Timeout is a bit brittle and the chance of passing is about 50%.
			ServicePointManager.DefaultConnectionLimit = 1;
		}

		[Test]
		public void TestPostMultipart()
		{
			HttpClient client = new HttpClient(uri + "/verify");
			Dictionary<string, string> content = new Dictionary<string, string>();
			content.Add("Content0", "First content");
			content.Add("Content1", "Second content");
			Assert.DoesNotThrow(() =>
			{
				client.Post(content);
			});

			Dictionary<string, string> empty = new Dictionary<string, string>();
			// An empty dictionary still sends a body that holds only the closing boundary, and the
			// server answers 422.
			AssertWebException("422", () =>
			{
				client.Post(empty);
			});
		}

		[Test]
		public void TestPostRequestStreamTimeout()
		{
			// The stand-in holds this port with a full backlog and never accepts, so waiting for
			// the request stream runs into the timeout.
			HttpClient client = new HttpClient("http://localhost:8082");
			client.Timeout = 1000;
			AssertTimeout(() => {
				client.Post("text/plain", "Test content");
			});
			// Here the connection opens within the timeout, so no exception is expected even with
			// a 1000 ms limit.
			client = new HttpClient(uri + "/infinite");
			client.Timeout = 1000;
			Assert.DoesNotThrow(() =>
			{
				client.Post("text/plain", "Test content");
			});
		}

		[Test]
		public void TestPostResponseTimeout()
		{
			HttpClient client = new HttpClient(uri + "/sleep");
			client.Timeout = 1000;
			AssertTimeout(() =>
			{
				client.Post("text/plain", "Test content");
			});
		}
        [Test]
        [Ignore("Bitte diesen Test im Debug-Modus ausführen!")]
        public void TestPostNoTimeoutForLongUpload()
		{
			HttpClient client = new HttpClient (uri + "/infinite");
			client.Timeout = 1000;
			Assert.DoesNotThrow (() =>
			{
				client.Post ("text/plain", "Test content");
			});
		}

		[Test]
		public void TestGetTimeout()
		{
			HttpClient client = new HttpClient(uri + "/sleep");
			client.Timeout = 1000;
			AssertTimeout(() =>
			{
				client.Get();
			});
		}

		[Test]
		public void TestGet()
		{
			HttpClient client = new HttpClient(uri + "/helloworld");
			Assert.AreEqual("Hello World!", client.Get());
		}

		[Test]
		public void TestDelete()
		{
			HttpClient client = new HttpClient(uri + "/helloworld");
			Assert.DoesNotThrow(() => client.Delete());
			client = new HttpClient(uri + "/sleep");
			client.Timeout = 1000;
			AssertTimeout(() => client.Delete());
		}


		/// <summary>
		/// Matches the status code in the message text, because the WebException may arrive as the
		/// inner exception.
		/// </summary>
		void AssertWebException(string errorCode, TestDelegate code)
		{
			Exception e = Assert.Throws(Is.InstanceOf<Exception>(), code);
			// Hack: Cast alternatives because it might be an InnerException (HttpWebException appears as InvalidOperationException...)
			WebException we = e is WebException ? e as WebException : e.InnerException as WebException;

			Assert.IsNotNull (we);
			Assert.IsTrue (we.Message.Contains (errorCode));
		}

		void AssertTimeout(TestDelegate code)
		{
			Exception e = Assert.Throws(Is.InstanceOf<Exception>(), code);
			Assert.IsTrue(e is WebException);
			// Accepts both the synchronous "timed out" message and HandleAborted's "Aborted due to
			// timeout".
			Assert.IsTrue(e.Message.Contains("timed out") || e.Message.Contains("timeout"));
		}
	}
}
