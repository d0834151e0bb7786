using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroNia.Network.Example
{
	/// <summary>
	/// Pairs a new device with the demo desktop, then sends it a text through the dispatcher.
	/// Usage: Example [dispatcherBaseAddress [text...]]
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			string baseAddress = args.Length > 0 ? args[0] : DispatcherSettings.DispatcherURL();
			string text = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "Hello from the demo desktop!";
			DispatcherSettings.DeviceConfiguration desktop = DispatcherSettings.PreSharedDesktop();

			// Pairing: the desktop asks for a TAN, both sides request the pairing and commit it.
			DispatcherClient desktopPairing = new DispatcherClient(baseAddress, desktop.DeviceId, desktop.Password, desktop.Channel);
			int tan = desktopPairing.RequestTAN(desktop.DeviceId);
			Guid newDevice = DispatcherClient.CreateForPairing(baseAddress, null, desktop.Channel).ReceiveInitialPairingDevice();
			DispatcherClient devicePairing = new DispatcherClient(baseAddress, newDevice, desktop.Password, desktop.Channel);
			devicePairing.RequestPairing(tan, false);
			Pairing pairing = desktopPairing.RequestPairing(tan, true);
			desktopPairing.CommitPairing(tan, true);
			devicePairing.CommitPairing(tan, false);
			Console.WriteLine("Pairing {0}: initiator {1}, initiand {2}, password {3}", pairing.TAN, pairing.InitiatorId, pairing.InitiandId, pairing.Password);
			Console.WriteLine("Pairing status: {0}", desktopPairing.ReceivePairingStatus(tan, true));

			// Content: the desktop uploads the text, the new device downloads it and confirms.
			DispatcherClient desktopContent = new DispatcherClient(baseAddress, desktop.DeviceId, pairing.Password, desktop.Channel, new Guid[] { newDevice });
			desktopContent.UploadString("example", text);
			DispatcherClient deviceContent = new DispatcherClient(baseAddress, newDevice, pairing.Password, desktop.Channel, new Guid[] { newDevice });
			foreach (DataQueueElement element in deviceContent.ReceiveDataQueue())
			{
				Console.WriteLine("Downloaded: {0}", deviceContent.DownloadString(element.ChecksumMD5, element.ContentId));
				deviceContent.SendStatus(element.ChecksumMD5, element.ContentId, ContentStatus.Downloaded);
			}

			Dictionary<Guid, ContentStatus> allStatus = desktopContent.ReceiveAllStatus(DispatcherClient.MD5ChecksumForStringContent(text), "example");
			foreach (KeyValuePair<Guid, ContentStatus> status in allStatus)
				Console.WriteLine("Status of {0}: {1}", status.Key, status.Value);
		}
	}
}
