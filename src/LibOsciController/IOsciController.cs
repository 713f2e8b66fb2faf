/*
 * Declares the contract for a controller that opens and closes a connection to a host for a given
 * device type, starts and stops acquisition and recording, and reads acquired data per channel
 * over a range of data numbers.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Osci
{
	/// <summary>
	/// Factory signature that builds an IOsciDeviceComm from a host string.
	/// </summary>
	public delegate IOsciDeviceComm CreateCommInstanceFunc(string host);

	public interface IOsciController
	{
        DateTime StartTime { get; set; }
        int UpdateRate { get; set; }

        bool				Open(string host, OsciDeviceType devType);
		void				Close();

		void				SetupOfflineDevice(OsciDevice dev);

		CommStatus			GetCommStatus();
		bool				GetDevStatus(out bool isAcq, out bool isRec);

		bool				StartAcq(bool startDevRec);
		void				StopAcq();

		bool				StartDevRec();
		void				StopDevRec();

		bool				StartDevAcq();
		void				StopDevAcq();

		bool				TurnDevLcdOn(OsciDeviceType devType, string host);
		bool				TurnDevLcdOff(OsciDeviceType devType, string host);

		bool				IsDataProviderConstructed();

		bool				GetAcqInterval(out double interval);
		bool				GetDataRange(out long startDataNo, out long endDataNo);
		/// <summary>
		/// Returns raw bytes for one channel between two data numbers, with a separate flag for
		/// missed data.
		/// </summary>
		bool				GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes);

		bool				SetRange(List<OsciChannel> newRanges);
		bool				SendCmdList(string host, List<CalibChannelSet> cmdList);
	}
}
