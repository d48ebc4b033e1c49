/*
 * Runs one hidden PowerShell ping process per target and passes each output line, on the UI
 * thread, to the ping console, a latency parser and a reachability tracker. Sessions are held in a
 * list, which sets palette and drawing order, and in a map keyed by target; GetOrCreateSession is
 * the only place that adds to both. Parsed latencies go into each session's rolling buffer, and
 * RedrawGraph repaints every row canvas from these buffers against one shared vertical scale.
 * Failure and recovery each raise a single notification, and runs of successful replies are
 * collapsed into one log entry. Stopping kills the process tree, removes the session and hides the
 * stop buttons once none remain.
 */
using NetWorks.Controls;
using NetWorks.Services;
using NetWorks.Models;
using Renci.SshNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using WpfBrush = System.Windows.Media.Brush;

namespace NetWorks.Views
{
	/// <summary>
	/// Monitors network connection status and latency, and provides diagnostic tests.
	/// </summary>
	public partial class NetworkDiagnosticsView : UserControl
	{
		/// <summary>
		/// psArgs is passed unchanged to powershell, while cmdLine is only echoed to the console.
		/// Reusing the session keeps its color and graph history, and the previous process is
		/// killed first so it stops writing into the same session.
		/// </summary>
		private void StartSilentPingSession(string target, string psArgs, string cmdLine)
		{
			try
			{
				var session = GetOrCreateSession(target);
				var color = session.LineColor;

				if (session.ProcessInstance != null)
				{
					try { session.ProcessInstance.Kill(entireProcessTree: true); } catch { }
				}

				// Resets reachability and streak state so a restart begins as reachable; a failure
				// flag left from the previous run would otherwise suppress the next failure
				// notification.
				session.HasToastedFailure = false;
				session.SuccessStreakLastLine = null;
				session.SuccessStreakCount = 0;

				MainWindow.Instance?.AppendToPingConsole("> " + cmdLine + "\n", false, target, color);
				MainWindow.Instance?.SetStatus($"Continuous ping for {target} is running — live results in the Terminal tab.");

				// Redirection requires UseShellExecute to be false, and it lets output be read
				// line by line through the asynchronous handlers below.
				var psi = new ProcessStartInfo("powershell", psArgs)
				{
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					StandardOutputEncoding = Encoding.UTF8,
				};

				var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

				// Output arrives on a thread-pool thread, so the console, parser and state
				// tracking run on the UI thread, where sessions and canvases are touched. Empty
				// lines, including the null sent when the stream closes, are dropped.
				proc.OutputDataReceived += (s, ev) =>
				{
					if (!string.IsNullOrEmpty(ev.Data))
					{
						Dispatcher.BeginInvoke(() =>
						{
							MainWindow.Instance?.AppendToPingConsole(ev.Data!, false, target, color);
							ParseLatencyFromMessage(ev.Data!);
							HandleContinuousPingLine(session, target, ev.Data!, false);
						});
					}
				};
				// Error lines are shown flagged as errors and always count as a failure, but they
				// are not parsed for latency.
				proc.ErrorDataReceived += (s, e) =>
				{
					if (string.IsNullOrEmpty(e.Data)) return;
					MainWindow.Instance?.Dispatcher.Invoke(new Action(() =>
					{
						MainWindow.Instance.AppendToPingConsole(e.Data!, true, target, color);
						HandleContinuousPingLine(session, target, e.Data!, true);
					}));
				};

				// The handle is stored so StopSessionInternal can kill the process. The PID is
				// read only after Start and kept as a fallback for taskkill.
				session.ProcessInstance = proc;
				session.IsContinuous = true;

				proc.Start();
				session.LastKnownProcessId = proc.Id;
				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();

				BtnGlobalStop.Visibility = Visibility.Visible;
				MainWindow.Instance?.SetStopButtonVisibility(true);
			}
			catch (Exception ex)
			{
				MainWindow.Instance?.AppendToPingConsole($"[Error] Could not start silent ping: {ex.Message}", true);
			}
		}

		/// <summary>
		/// Turns one line into at most one graph sample. The target key comes from a bracketed
		/// token, then from a 'from X:' reply, then from the last target seen. Samples whose key
		/// has no session are discarded.
		/// </summary>
		private void ParseLatencyFromMessage(string msg)
		{
			try
			{
				if (msg.Contains("taskkill", StringComparison.OrdinalIgnoreCase) || msg.Contains("wmic", StringComparison.OrdinalIgnoreCase) || msg.Contains("ForEach-Object", StringComparison.OrdinalIgnoreCase) || msg.Contains("Get-WmiObject", StringComparison.OrdinalIgnoreCase))
				{
					return;
				}

				var ipMatch = Regex.Match(msg, @"\[([\d\.\w\-\:]+)\]", RegexOptions.IgnoreCase);
				string target = ipMatch.Success ? ipMatch.Groups[1].Value : "";

				var match = Regex.Match(msg, @"time[=<]\s*([\d\.]+)ms", RegexOptions.IgnoreCase);
				bool isFailure =
					msg.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
					msg.Contains("unreachable", StringComparison.OrdinalIgnoreCase) ||
					msg.Contains("failure", StringComparison.OrdinalIgnoreCase);

				if (match.Success)
				{
					if (double.TryParse(match.Groups[1].Value, out double lat))
					{
						// Windows ping prints 'time<1ms' for sub-millisecond replies, so that case
						// is plotted as 0.5 instead of 1.
						if (msg.Contains("time<", StringComparison.Ordinal))
							lat = 0.5;

						var ipKey = target;
						if (string.IsNullOrEmpty(ipKey))
						{
							var ipPatternMatch = Regex.Match(msg, @"from\s+([\d\.\w\:]+):", RegexOptions.IgnoreCase);
							if (ipPatternMatch.Success)
								ipKey = ipPatternMatch.Groups[1].Value;
						}

						// Unlabelled lines fall back to the most recent target that produced a
						// sample, because _lastSeenIp is updated only after a sample is accepted.
						if (string.IsNullOrEmpty(ipKey))
							ipKey = _lastSeenIp ?? "";

						if (!string.IsNullOrEmpty(ipKey) && _sessionMap.ContainsKey(ipKey))
						{
							_lastSeenIp = ipKey;
							AddPingPoint(ipKey, lat);
						}
					}
				}
				else if (isFailure)
				{
					// A failure line without a time value is recorded as -1, which AddPingPoint
					// shows as LOSS.
					var ipKey = target;
					if (string.IsNullOrEmpty(ipKey))
						ipKey = _lastSeenIp ?? "";

					if (!string.IsNullOrEmpty(ipKey) && _sessionMap.ContainsKey(ipKey))
					{
						AddPingPoint(ipKey, -1.0);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// The first failure after a success raises one error notification and one warning log, and
		/// the first reply after that raises one recovery notification, so a long outage produces
		/// only one pair. Lines that are neither failures nor replies change nothing.
		/// </summary>
		private void HandleContinuousPingLine(PingSession session, string target, string line, bool isError)
		{
			try
			{
				bool isFailure = isError ||
					line.Contains("Request timed out", StringComparison.OrdinalIgnoreCase) ||
					line.Contains("Destination host unreachable", StringComparison.OrdinalIgnoreCase) ||
					line.Contains("General failure", StringComparison.OrdinalIgnoreCase) ||
					line.Contains("Transmit failed", StringComparison.OrdinalIgnoreCase) ||
					line.Contains("could not find host", StringComparison.OrdinalIgnoreCase);

				if (isFailure)
				{
					// Pending replies are logged before the failure so the log keeps events in
					// order.
					FlushSuccessStreak(session);
					if (!session.HasToastedFailure)
					{
						session.HasToastedFailure = true;
						NotificationService.Instance.Show("Connection Interrupted", $"Target {target} is no longer reachable.", NotificationType.Error, () => AppNavigation.NavigateToTerminalTab(target, "Ping"));
						LogService.Instance.WriteLogAsync($"Ping Issue ({target}): {line.Trim()}", LogLevel.WARNING, false);
					}
				}
				else if (line.Contains("Reply from", StringComparison.OrdinalIgnoreCase))
				{
					if (session.HasToastedFailure)
					{
						session.HasToastedFailure = false;
						NotificationService.Instance.Show("Connection Restored", $"Target {target} is now reachable.", NotificationType.Success, () => AppNavigation.NavigateToTerminalTab(target, "Ping"));
						LogService.Instance.WriteLogAsync($"Ping Success ({target}): target is reachable again.", LogLevel.INFO, false);
					}

					if (session.SuccessStreakCount == 0)
						session.SuccessStreakStartedUtc = DateTime.UtcNow;

					session.SuccessStreakLastLine = line.Trim();
					session.SuccessStreakCount++;

					// With a threshold of 10, for example, replies 1 to 9 are only counted, and
					// the tenth writes one entry and resets the count.
					if (session.SuccessStreakCount >= PingStreakFlushThreshold)
						FlushSuccessStreak(session);
				}
			}
			catch { }
		}

		/// <summary>
		/// Logs the latest reply of the streak once, adding a count and elapsed time when more than
		/// one reply was merged, for example ' (repeated 10 times over 00:00:09)'. It does nothing
		/// when no streak is pending, so repeated calls are harmless.
		/// </summary>
		private void FlushSuccessStreak(PingSession session)
		{
			if (session.SuccessStreakCount <= 0 || session.SuccessStreakLastLine == null)
				return;

			string suffix = session.SuccessStreakCount == 1
				? ""
				: $" (repeated {session.SuccessStreakCount} times over {DateTime.UtcNow - session.SuccessStreakStartedUtc:hh\\:mm\\:ss})";

			LogService.Instance.WriteLogAsync(session.SuccessStreakLastLine + suffix, LogLevel.INFO, false);
			session.SuccessStreakCount = 0;
			session.SuccessStreakLastLine = null;
		}

		private PingSession GetOrCreateSession(string ip)
		{
			if (_sessionMap.TryGetValue(ip, out var existing))
			{
				existing.LastUpdate = DateTime.Now;
				return existing;
			}

			// Colors follow creation order and wrap around; with a four-color palette, the fifth
			// session reuses the first color. The fill is a clone at 25% opacity, so the shared
			// palette brush is left unchanged.
			int index = _sessions.Count % _colorPalette.Length;
			var color = _colorPalette[index];
			var fillColor = color.Clone();
			fillColor.Opacity = 0.25;

			var session = new PingSession
			{
				IP = ip,
				LineColor = color,
				FillBrush = fillColor
			};
			_sessions.Add(session);
			_sessionMap[ip] = session;
			RedrawGraph();
			return session;
		}

		private void AddPingPoint(string ip, double latency)
		{
			var session = GetOrCreateSession(ip);

			// The shared scale only grows. A sample of 150 against a maximum of 100 sets it to
			// 180, which leaves 20% headroom above the new peak.
			if (latency > 0 && latency > _globalMaxLatency)
			{
				_globalMaxLatency = latency * 1.2;
			}

			// Loss is stored as -1, which RedrawGraph draws at the baseline with a loss bar, while
			// the label reads LOSS.
			session.Values.Add(latency);
			// The buffer is rolling: once it holds more than MaxGraphPoints values, the oldest is
			// dropped.
			if (session.Values.Count > MaxGraphPoints)
				session.Values.RemoveAt(0);
			session.LatencyDisplay = latency == -1 ? "LOSS" : $"{latency}ms";

			RedrawGraph();
		}

		private void GraphBorder_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			RedrawGraph();
		}

		private void RowCanvas_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is Canvas canvas && canvas.Tag is PingSession session)
			{
				// The Tag binds each row canvas to its session, which lets RedrawGraph draw into
				// it.
				session.RowCanvas = canvas;
				RedrawGraph();
			}
		}

		private void BtnStopTarget_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button btn && btn.Tag is PingSession session)
			{
				StopSession(session);
			}
		}

		private void BtnGlobalStop_Click(object sender, RoutedEventArgs e)
		{
			StopAllPings();
		}

		/// <summary>
		/// Stops all running ping sessions, clears the graphs, and hides the stop buttons.
		/// </summary>
		public void StopAllPings()
		{
			// The collections are copied and cleared first, so each StopSessionInternal call
			// leaves them alone and a single redraw follows.
			var sessions = _sessions.ToList();
			_sessions.Clear();
			_sessionMap.Clear();

			foreach (var s in sessions)
			{
				StopSessionInternal(s, updateCollections: false);
			}

			RedrawGraph();
			BtnGlobalStop.Visibility = Visibility.Collapsed;
			MainWindow.Instance?.SetStopButtonVisibility(false);
		}

		private void StopSession(PingSession session)
		{
			StopSessionInternal(session, updateCollections: true);
		}

		private void StopSessionInternal(PingSession session, bool updateCollections)
		{
			// Flushes the pending streak before stopping. Kill errors are swallowed so that
			// removal and the button updates still run.
			FlushSuccessStreak(session);

			try
			{
				MainWindow.Instance?.CloseTabByTitle("Ping: " + session.IP);

				// Fast path: we still hold a handle to the process we started.
				if (session.ProcessInstance != null && !session.ProcessInstance.HasExited)
				{
					session.ProcessInstance.Kill(entireProcessTree: true);
					session.ProcessInstance.Dispose();
				}
				// No process handle, but the PID is known: force-kill the whole process tree.
				else if (session.ProcessInstance == null && session.LastKnownProcessId.HasValue)
				{
					// taskkill /F /T ends the recorded PID and its child processes without needing
					// a process handle.
					var killExe = "cmd.exe";
					var killArgs = $"/c taskkill /F /T /PID {session.LastKnownProcessId.Value}";
					Process.Start(new ProcessStartInfo(killExe, killArgs)
					{
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden,
						UseShellExecute = false
					});
				}
			}
			catch { }

			// Only a single-target stop edits the collections here, because StopAllPings has
			// already cleared them.
			if (updateCollections)
			{
				_sessions.Remove(session);
				_sessionMap.Remove(session.IP);
			}

			if (_sessions.Count == 0)
			{
				BtnGlobalStop.Visibility = Visibility.Collapsed;
				MainWindow.Instance?.SetStopButtonVisibility(false);
			}

			if (updateCollections)
			{
				RedrawGraph();
			}
		}
	}
}
