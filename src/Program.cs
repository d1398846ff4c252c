/*
 * Command-line tool that stops, starts or restarts one or more Windows services, with optional
 * logging and an optional registry version write. Main parses the arguments, sets up the log, may
 * write the version value, then sends each service name through ProcessServices to SetService.
 * SetService waits out any pending state, asks for the target state and waits for it. Every
 * message goes through LogMsg, which prints to the console and also appends to the log file when a
 * path was set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ElneMex
{
    internal class Program
    {
        /// <summary>
        /// The date sits in square brackets at the start of each log line.
        /// </summary>
        internal const string LOGGER_LOGS_DATE_FORMAT = "[yyyy-MM-dd HH:mm:ss]";
        /// <summary>
        /// Sixty seconds is the most WaitForStatus waits; after that it throws, and the error is
        /// logged.
        /// </summary>
        internal static readonly TimeSpan ServiceStatusTimeout = new TimeSpan(0, 0, 60);
        private const String regKeyCompany = "Fenbeno";
        private const String regValVersion = "fenbenoVersion";
        /// <summary>
        /// Arguments: action, service list, optional log path, then either "reverse" or a trailing
        /// "setversion:" argument.
        /// </summary>
        private static void Main(string[] args)
        {
            // An empty path means console-only output, because LogMsg skips the file when the path
            // is blank.
            var logPath = string.Empty;
            if ((args.Length < 2) || (args[0].ToLower() == "help"))
            {
                Console.WriteLine("    Usage: <ACTION> <ServiceName[;ServiceName2...]> [LogFilePath [reverse]]\n");
                return;
            }

            // With only two arguments no log is set up, so logPath stays empty.
            if (args.Length >= 3)
            {
                try
                {
                    // GetFullPath can throw on a malformed path. InitLog catches its own errors
                    // and returns empty instead.
                    logPath = InitLog(Path.GetFullPath(args[2]));
                }
                catch (Exception ex)
                {
                    // When the given path fails, a temp file becomes the log.
                    logPath = Path.GetTempFileName();
                    Console.WriteLine($"Expcetion while initilizing log file: '{ex.Message}'. Saving log in Temp folder: '{logPath}'");
                    InitLog(logPath);
                }
            }

            var action = args[0];
            // Quotes are stripped and names split on ';', so "A;B" gives ["A","B"]. A trailing ';'
            // adds an empty name, which fails in the ServiceController constructor and is logged.
            var services = args[1].Replace("\"", string.Empty).Split(';');
            // "reverse" is only recognised as the fourth of exactly four arguments.
            if ((args.Length == 4) && (args[3].ToLower() == "reverse"))
            {
                Console.WriteLine("Reverse parameter detected. processing services in reverse order");
                services = services.Reverse().ToArray();
            }
            var setVer = "setversion:";
            // The prefix is matched case-insensitively on the last argument, and its length is
            // then cut off, so "SetVersion:1.2" gives "1.2". The version is written before any
            // service action runs.
            if ((args.Length >= 4) && args[args.Length - 1].ToLower().StartsWith(setVer))
            {
                var versionStr = args[args.Length - 1].Remove(0, setVer.Length);
                Console.WriteLine($"Setting Fenbeno version in the registry to: {versionStr}");
                UpdateRegistryVersion(versionStr, logPath);
            }

            if ((action.ToLower() == "stop") || (action.ToLower() == "start"))
                ProcessServices(services, action, logPath);
            else if (action.ToLower() == "restart")
            {
                // Restart stops every listed service before starting any, with both passes in the
                // same order.
                ProcessServices(services, "stop", logPath);
                ProcessServices(services, "start", logPath);
            }
            else
                LogMsg(logPath, $"Incorrect service action requested: {action}{Environment.NewLine}");
        }

        internal static void ProcessServices(string[] services, string action, string logPath)
        {
            foreach (string service in services)
            {
                if (action.ToLower() == "stop")
                {
                    SetService(service, ServiceControllerStatus.Stopped, logPath);
                }
                else if (action.ToLower() == "start")
                {
                    SetService(service, ServiceControllerStatus.Running, logPath);
                }
            }
        }

        /// <summary>
        /// secondRun limits the stop retry to a single nested attempt.
        /// </summary>
        internal static void SetService(String serviceName, ServiceControllerStatus serviceControllerStatus, string logPath, bool secondRun = false)
        {
            ServiceController srv = null;
            try
            {
                srv = new ServiceController(serviceName);
            }
            catch (Exception ex)
            {
                LogMsg(logPath, ex.Message);
                return;
            }

            try
            {
                if (srv != null)
                {
                    if (srv.Status != serviceControllerStatus)
                    {
                        // Status is cached, so Refresh re-reads it after each sleep. At most 24
                        // polls of 5 seconds give a 120-second wait for a pending start or stop to
                        // settle.
                        for (int i = 0; i < 24 && ((srv.Status == ServiceControllerStatus.StartPending) || (srv.Status == ServiceControllerStatus.StopPending)); i++)
                        {
                            LogMsg(logPath, $"info: service '{serviceName}' is in '{srv.Status}', waiting for it to complete its current operation...");
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                            srv.Refresh();
                        }

                        // Stop and start failures are caught here and logged, so one failed
                        // service doesn't halt the rest of the list.
                        if (serviceControllerStatus == ServiceControllerStatus.Stopped)
                        {
                            try
                            {
                                srv.Stop();
                                srv.WaitForStatus(ServiceControllerStatus.Stopped, ServiceStatusTimeout);
                                LogMsg(logPath, $"info: successfully stopped service '{serviceName}'");
                            }
                            catch (Exception ex)
                            {
                                LogMsg(logPath, $"error: couldn't stop service '{serviceName}', exception occued:{Environment.NewLine}{ex.Message}{Environment.NewLine}");
                                if (!secondRun)
                                {
                                    LogMsg(logPath, $"info: making second attampt to stop it...{Environment.NewLine}");
                                    // The nested call builds its own controller and re-checks the
                                    // status before trying again.
                                    SetService(serviceName, serviceControllerStatus, logPath, true);
                                    // When stopping WAS fails, W3SVC is also sent a stop request.
                                    // That call passes no secondRun flag, so it may retry once
                                    // itself.
                                    if (String.Equals(serviceName, "WAS", StringComparison.InvariantCultureIgnoreCase))
                                        SetService("W3SVC", serviceControllerStatus, logPath);
                                }
                            }
                        }

                        if (serviceControllerStatus == ServiceControllerStatus.Running)
                        {
                            try
                            {
                                // The service may have finished starting during the wait above.
                                if (srv.Status != ServiceControllerStatus.Running)
                                    srv.Start();
                                srv.WaitForStatus(ServiceControllerStatus.Running, ServiceStatusTimeout);
                                LogMsg(logPath, $"info: successfully started service '{serviceName}'");
                            }
                            catch (Exception ex)
                            {
                                LogMsg(logPath, $"error: couldn't start service '{serviceName}', exception occued:{Environment.NewLine}{ex.Message}{Environment.NewLine}");
                            }

                        }
                    }
                    else
                    {
                        LogMsg(logPath, $"info: Service {serviceName} is already {serviceControllerStatus}");
                    }
                }
            }
            catch
            {
                // Reading Status on a service that doesn't exist throws, which lands here.
                LogMsg(logPath, $"Warning: Service {serviceName} is not accessible or doesn't exist");
            }
            finally
            {
                srv.Dispose();
            }
        }

        internal static void UpdateRegistryVersion(string versionStr, string logPath)
        {
            try
            {
                // Opens HKLM\SOFTWARE for writing. CreateSubKey opens the subkey or creates it.
                // Without write access this throws, and only the message is logged.
                using (var software = Registry.LocalMachine.OpenSubKey("SOFTWARE", true))
                using (var reg = software.CreateSubKey(regKeyCompany))
                    reg.SetValue(regValVersion, versionStr);
            }
            catch (Exception ex)
            {
                LogMsg(logPath, ex.Message);
            }
        }

        internal static void LogMsg(string logPath, string msg)
        {
            Console.WriteLine(msg);
            if(!string.IsNullOrWhiteSpace(logPath))
                WriteLog(logPath, msg);
        }

        /// <summary>
        /// Returns the cleaned path on success, or empty so later logging stays on the console.
        /// </summary>
        internal static string InitLog(string logPath)
        {
            try
            {
                logPath = logPath.Replace("\"", string.Empty);
                var logDir = Path.GetDirectoryName(logPath);
                // A path naming an existing directory can't be a log file.
                if (Directory.Exists(logPath))
                {
                    Console.WriteLine($"Incorrect path for log file '{logPath}' provided");
                    return string.Empty;
                }
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                // The first write checks that the file can be created and appended to.
                WriteLog(logPath, "Starting Service Manager");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception while initializing log file '{logPath}':{Environment.NewLine}{e.Message}{Environment.NewLine}");
                return string.Empty;
            }
            return logPath;
        }

        internal static void WriteLog(string logPath, string msg)
        {
            // AppendAllText creates the file if needed, so each message becomes one timestamped
            // line.
            File.AppendAllText(logPath, $"{DateTime.Now.ToString(LOGGER_LOGS_DATE_FORMAT)} : {msg}{Environment.NewLine}");
        }
    }
}
