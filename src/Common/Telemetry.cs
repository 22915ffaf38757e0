/*
 * Reports usage figures to a server without blocking the caller: SendTelemetry starts a thread
 * that runs _SendTelemetry, which puts the version, PC name, work time, counts and mileage into a
 * GET query and downloads the reply.
 */
using System;
using System.Threading;
using System.Net;

using Common;
using DB_SQL;

namespace Common
{
	public static class Telemetry
	{
		public static void SendTelemetry( string Server, string ProgVersion, string DBVersion, string DlcNum, string PcName,
		                          long WorkTime, long FullCount, long FullErrCount, long Mileage )
		{
			// IsBackground lets the process exit without waiting for a request still in progress.
			new Thread( () => {  _SendTelemetry( Server, ProgVersion, DBVersion, DlcNum, PcName,
									WorkTime, FullCount, FullErrCount, Mileage ); } ){ IsBackground=true }.Start();
		}
		
		//Функция _SendTelemetry
		private static void _SendTelemetry( string Server, string ProgVersion, string DBVersion, string DlcNum, string PcName,
		                          long WorkTime, long FullCount, long FullErrCount, long Mileage )
		{
			// All exceptions, such as network failures, are caught, so a failed request cannot
			// crash the process from this thread.
			try
			{
				using( System.Net.WebClient c = new System.Net.WebClient() )
				{
					string str=string.Format( "{0}/Update/get_last_ver.php?prg=wline&id={1}&dlc={2}&ver={3}&db={4}&pc={5}&wtime={6}&mcnt={7}&ecnt={8}&len={9}",
					                          Server, "", DlcNum, ProgVersion, DBVersion, PcName, WorkTime, FullCount, FullErrCount, Mileage );
					// The returned text is discarded; only the request itself matters.
					c.DownloadString( str );								 
				}
			}
			catch  (Exception) { }
		}
	}
}
