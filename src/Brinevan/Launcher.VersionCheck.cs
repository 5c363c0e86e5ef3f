using System;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Brinevan {
public sealed partial class Launcher {
	private enum ServerContentState {
		Checking,
		Current,
		Unavailable
	}
	async Task CheckVersion() {
		if (closed || switchingClient || busy || loginCancellation != null || selfInstalling || checkingVersion || IsGitHubSource == false)
			return;

		// Every active check uses the full 30-second timeout.
		var currentCancellation = new CancellationTokenSource();
		currentCancellation.CancelAfter(TimeSpan.FromSeconds(30));
		versionCancellation = currentCancellation;
		// This generation identifies the check, and any later call that increments it makes this
		// check's result and cleanup stale.
		int generation = ++versionGeneration;
		// Flags are set before the status refresh so it shows the check running without an earlier
		// failure.
		checkingVersion = true;
		versionCheckFailed = false;
		UpdateSettingsStatus();
		var profileCheck = BeginProfileCheck();
		try {
			var result = await VersionCheck(currentCancellation.Token);
			// Results from a superseded check are discarded.
			if (generation == versionGeneration)
				availability = result;
		} catch (OperationCanceledException) {
			// A timeout or switch cancelled this request and cannot reveal a verdict.
			if (generation == versionGeneration)
				versionCheckFailed = true;
		} catch (Exception) {
			// Any network/transient failure is likewise reported as an unavailable check,
			// rather than silently presenting the client as current.
			if (generation == versionGeneration)
				versionCheckFailed = true;
		} finally {
			// Only the newest check clears the shared source and flag, so a superseded check
			// cannot null out the state of the check that replaced it.
			if (generation == versionGeneration) {
				versionCancellation = null;
				checkingVersion = false;
				// A source/client switch may have started while this awaited read was
				// completing. Do not repaint that newer switch's busy/cancel UI here.
				if (!closed && !switchingClient && !busy && loginCancellation == null)
					UpdateSettingsStatus();
			}
			// Each check disposes only its own source, whether or not it was superseded.
			currentCancellation.Dispose();
			EndProfileCheck(profileCheck);
		}
	}
}
}
