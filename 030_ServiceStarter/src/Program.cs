using System;
using System.ServiceProcess;
using VALRARIX;

namespace ServiceStarter {
	internal class Program {


		/// <summary>
		/// Requests to start the specified services
		/// </summary>
		/// <param name="serviceName">Name of the service to start</param>
		private static void StartService(String serviceName) {
			if(serviceName == null) {
				throw new ArgumentNullException(nameof(serviceName));
			}
			ServiceControllerStatus currentStatus;
			try {
				using(ServiceController serviceController = new ServiceController(serviceName)) {
					Console.WriteLine("Starting \"" + serviceController.DisplayName + "\"");
					currentStatus = serviceController.Status;
					//Only start the service if it is stopped
					if(currentStatus == ServiceControllerStatus.Stopped) {
						serviceController.Start();
						Console.WriteLine("\t\"" + serviceController.DisplayName + "\" started");
						return;
					}
					//Nothing to do if it's already running
					if(currentStatus == ServiceControllerStatus.Running) {
						Console.WriteLine("\t\"" + serviceController.DisplayName + "\" already started");
						return;
					}
				}
			} catch(InvalidOperationException e) {
				// A missing service is matched by its English message text and reported rather
				// than treated as a failure; any other InvalidOperationException is rethrown.
				if(e.Message.Contains(" was not found on computer")) {
					Console.WriteLine("\t\"" + serviceName + "\" doesn't exist");
					return;
				}
				throw;
			}
			// Any state other than Stopped or Running, such as a pending or paused state, ends
			// here, so Main counts it as a failed start.
			throw new InvalidOperationException(String.Format("Attempted to start service \"{0}\" when it wasn't stopped. It was {1}.", serviceName, currentStatus));
		}



		/// <summary>
		/// Starts the windows service.
		/// </summary>
		private static int Main() {
			try {
				if(Shared.IsSetupLocked) {
					// Exit code 4 means setup is locked, and the service is not touched.
					return 4;
				}

				Int32 exitCode = 0;
				try {
					StartService(Shared.SERVICE_NAME);
				} catch(Exception e) {
					// Exit code 1 means the start failed; the message is written to standard
					// output, not standard error.
					exitCode++;
					Console.WriteLine("\t" + e.Message);
				}
				return exitCode;
			} catch(Exception e) {
				Console.Error.WriteLine(e.Message);
				// Exit code 8 means an unexpected error outside the start attempt.
				return 8;
			}
		}


	}//Program
}
