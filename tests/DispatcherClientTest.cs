/*
 * Exercises DispatcherClient end to end against the relay stub on localhost:8081, building every
 * client through ClientOf, which fixes the channel and a password that the stub never checks. The
 * upload, status and queue tests check that one upload fans out to each target device, and that
 * changing a device's status removes the element from that device's queue. The pairing tests walk
 * through the TAN request, pairing and commit steps from both sides.
 */
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Net;

namespace BraroNia.Network
{
	/// <summary>
	/// Runs DispatcherClient against the relay of the stand-in that StubServerFixture starts.
	/// </summary>
	[TestFixture]
	class DispatcherClientTest
	{
		const string baseAddress = "http://localhost:8081/dispatcher-webapp/";
		const string channel = "testChannel";

		Guid sender, first, second;

		[SetUp]
		public void SetUp()
		{
			// Fresh GUIDs for each test keep entries from earlier tests out of this test's queues
			// and statuses, because the stub keeps its state for as long as it runs.
			sender = Guid.NewGuid();
			first = Guid.NewGuid();
			second = Guid.NewGuid();
		}

		DispatcherClient ClientOf(Guid device, params Guid[] targets)
		{
			return new DispatcherClient(baseAddress, device, "password", channel, targets);
		}

		[Test]
		public void TestUploadReachesEachDataQueue()
		{
			ClientOf(sender, first, second).UploadString("greeting", "Hello");

			// This is read before any status change, so each receiver still has exactly one
			// element with status Uploaded.
			Dictionary<Guid, List<DataQueueElement>> queues = ClientOf(sender, first, second).ReceiveAllDataQueues();
			foreach (Guid receiver in new[] { first, second })
			{
				// A client whose only target is its own device reads just that device's queue.
				List<DataQueueElement> queue = ClientOf(receiver, receiver).ReceiveDataQueue();
				Assert.AreEqual(1, queue.Count);
				Assert.AreEqual(sender, queue[0].SenderId);
				// This is the checksum the client put in the upload path, which the stub returns
				// unchanged in each element.
				Assert.AreEqual("8B1A9953C4611296A827ABF8C47804D7", queue[0].ChecksumMD5);
				Assert.AreEqual("greeting", queue[0].ContentId);
				Assert.AreEqual(1, queues[receiver].Count);
				Assert.AreEqual(receiver, queues[receiver][0].ReceiverId);
			}
		}

		[Test]
		public void TestDownloadString()
		{
			// The non-ASCII characters check that the text survives the form upload and the
			// plain-text download unchanged.
			string content = "Grüße aus Köln, 東京 ✓";
			ClientOf(sender, first).UploadString("text", content);

			string md5 = DispatcherClient.MD5ChecksumForStringContent(content);
			Assert.AreEqual(content, ClientOf(first, first).DownloadString(md5, "text"));
		}

		[Test]
		public void TestSendStatus()
		{
			ClientOf(sender, first, second).UploadString("text", "Some text");
			string md5 = DispatcherClient.MD5ChecksumForStringContent("Some text");

			DispatcherClient receiver = ClientOf(first, first);
			receiver.SendStatus(md5, "text", ContentStatus.Downloaded);

			Assert.AreEqual(ContentStatus.Downloaded, receiver.ReceiveStatus(md5, "text"));
			Dictionary<Guid, ContentStatus> allStatus = ClientOf(sender, first, second).ReceiveAllStatus(md5, "text");
			Assert.AreEqual(ContentStatus.Downloaded, allStatus[first]);
			Assert.AreEqual(ContentStatus.Uploaded, allStatus[second]);
			// The stub's queue keeps only elements whose status is still Uploaded, so first's
			// element drops out while second's stays.
			Assert.IsEmpty(receiver.ReceiveDataQueue());
		}

		[Test]
		public void TestMissingContentAndDevices()
		{
			// The stub has no status entry for this content and returns an empty list, which the
			// test expects the client to turn into an ApplicationException.
			Assert.Throws<ApplicationException>(() => ClientOf(first, first).ReceiveStatus("0123", "never"));
			Assert.Throws<ApplicationException>(() =>
				DispatcherClient.CreateForContent(baseAddress, new NetworkCredential(), channel, new Guid[0]));
		}

		[Test]
		public void TestPairing()
		{
			DispatcherClient initiator = ClientOf(sender);
			DispatcherClient initiand = ClientOf(first);

			int tan = initiator.RequestTAN(sender);
			// The initiand requests first, so the stored pairing already holds InitiandId, taken
			// from the initiand's Basic user name, when the initiator asks.
			Pairing byInitiand = initiand.RequestPairing(tan, false);
			Pairing byInitiator = initiator.RequestPairing(tan, true);
			// Both replies serialise the same stored pairing, so the passwords match.
			Assert.AreEqual(byInitiand.Password, byInitiator.Password);
			Assert.AreEqual(sender, byInitiator.InitiatorId);
			Assert.AreEqual(first, byInitiator.InitiandId);

			initiator.CommitPairing(tan, true);
			initiand.CommitPairing(tan, false);
			// All four flags are set by now, by the two request calls and the two commit calls.
			PairingStatus status = initiator.ReceivePairingStatus(tan, true);
			Assert.IsTrue(status.PairedByInitiator && status.PairedByInitiand);
			Assert.IsTrue(status.CommittedByInitiator && status.CommittedByInitiand);
		}

		[Test]
		public void TestPairingDevice()
		{
			DispatcherClient client = ClientOf(sender);
			Assert.AreNotEqual(Guid.Empty, client.ReceiveInitialPairingDevice());

			AssertForbidden(() => client.ReceiveInitialPairingDevice("someKey"));
			AssertForbidden(() => client.UpdatePairingDevice(first, "someKey"));
		}

		static void AssertForbidden(TestDelegate code)
		{
			WebException e = Assert.Throws<WebException>(code);
			// The 403 reaches the test as a WebException whose response carries the status code.
			Assert.AreEqual(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
		}
	}
}
