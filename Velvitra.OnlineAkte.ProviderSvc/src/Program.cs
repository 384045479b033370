using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Net;

using Velvitra.Ext.Data;

namespace Velvitra.OnlineAkte.ProviderSvc
{
	internal static class Program
	{
		static Program()
		{
		    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		    
			try
			{
				if (!System.Diagnostics.EventLog.SourceExists(_strEventSource))
				{
					// the event source does not exist, so create it
					// note that we have to attach it to the log we are writing to inside this try block
					System.Diagnostics.EventLog.CreateEventSource(_strEventSource, _strEventLog);
				}
				else if (System.Diagnostics.EventLog.LogNameFromSourceName(_strEventSource, ".") != _strEventLog)
				{
					// the source exists but it is attached to the wrong event source
					// so we delete it (and the event log associated with it) and recreate it with the correct event log
					EventLog.DeleteEventSource(_strEventSource);
					EventLog.CreateEventSource(_strEventSource, _strEventLog);
				}
			}
			catch (System.Security.SecurityException)
			{
				// as a non administrator, we can get a security exception
			}

			// note that the event source must be created through the operating system first if the user doesn't have permissions,
			// and if it already exists we must specify the same event source
			_evtLog = new EventLog(_strEventLog, ".", _strEventSource);
		}
		
		private static EventLog _evtLog;
		private static bool _bRun = false; //are we run as windows service or command-line-tool?
		internal static EventLog EvtLog { get { return _evtLog; } }
		internal static void Log(string strEntry) { Log(strEntry, EventLogEntryType.Information); }
		internal static void Log(string strEntry, EventLogEntryType evtType)
		{
			try
			{
				// write the entry into the event log
				_evtLog.WriteEntry(strEntry, evtType);
			}
			catch (ArgumentException)
			{
				// something isn't right about this event source. Perhaps it needs recreating.
				EventLog.DeleteEventSource(_strEventSource);
				EventLog.CreateEventSource(_strEventSource, _strEventLog);
				_evtLog.WriteEntry(strEntry, evtType);
				// if this blows up further, let it through to the next level.
			}
			catch (System.Security.SecurityException)
			{
				// this procedure uses a security demand to ensure that the permission has been previously granted to the assembly.
				// the demand will fail unless the calling site has the demand
				// rethrow the exception, as we need the calling site to have this permission
				throw;
			}
		}
			
		private const string _strEventSource = "Onlineakte Provider";
		private const string _strEventLog = "Onlineakte";

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
			InstallUnhandledExceptionHandler();
			
			SqlBaseHelper.InitPath();
			
			try
			{
				if (args != null && args.Length > 0 && args[0] == "run")
				{
					// for test purposes
					_bRun = true;
					
					//run as a program
					using(ProviderService ps = new ProviderService()) ps.Worker();
					
					return;
				}
				
				//run as windows service
				ServiceBase.Run(new ProviderService());
			}
			catch(Exception ex)
			{
				if(_bRun) MessageBox.Show(ex.ToString(), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
				else _evtLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
		private static void InstallUnhandledExceptionHandler() 
		{ 
			AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException; 
		}
		
		private static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) 
		{
			if(_bRun) MessageBox.Show(e.ExceptionObject.ToString(), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
			else _evtLog.WriteEntry(e.ExceptionObject.ToString(), EventLogEntryType.Error);
		}
	}
}
