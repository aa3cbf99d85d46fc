using System.Diagnostics;

namespace SysaTix.Service;

/// <summary>
/// Authenticode verification for the downloaded update installer, run before the
/// engine launches it elevated (running an unverified binary as admin is the
/// riskiest thing the engine does, and TLS + SHA-256-from-the-same-host only guards
/// the transport — not a poisoned-bucket or leaked-credential scenario).
///
/// Deliberately delegates to Windows' own PowerShell Get-AuthenticodeSignature (full
/// certificate-chain + revocation validation) rather than a hand-rolled WinTrust P/Invoke.
/// The signer identity is pinned on top of that chain validation: "Valid" plus the
/// expected subject and issuer.
/// </summary>
public static class InstallerVerifier
{
    /// <summary>
    /// Subject prefix of the expected publisher. It is the "CN=Company Name,L=...,ST=...,C=..."
    /// string Get-AuthenticodeSignature exposes as SignerCertificate.Subject
    /// (<see cref="System.Security.Cryptography.X509Certificates.X500DistinguishedName.Name"/>).
    /// </summary>
    private const string ExpectedCommonName = "CN=Northwind Broadcast Labs,";

    // Marker expected in the signing certificate's issuer.
    const string ExpectedIssuerMarker = "SSL.com";

    /// <summary>
    /// Minimum plausible installer size. The real installer is tens of megabytes; a
    /// truncated, partial, or error-page download can still Authenticode-verify as "Valid",
    /// so the Valid status alone is not a sufficient invariant to launch. A below-floor file
    /// never reaches the signature check.
    /// </summary>
    private const long MinInstallerBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Verifies <paramref name="path"/> is a trusted Authenticode-signed binary from
    /// the expected publisher (and at least plausibly the full installer — see
    /// <see cref="MinInstallerBytes"/>). Never throws: every failure mode — PowerShell missing,
    /// unreadable file, bad signature, timeout — collapses to a false result with a
    /// human-readable reason so the caller can simply decline to launch.
    /// </summary>
    public static async Task<(bool IsValid, string Reason)> VerifyAsync(string path, CancellationToken ct = default)
    {
        try
        {
            // Size invariant first and cheapest: a missing/unreadable file throws here and is
            // caught below ("failed to run"), a partial/truncated download is rejected without
            // spawning PowerShell.
            var fileBytes = new FileInfo(path).Length;
            // Rejected before PowerShell is spawned, e.g. a 4 MB partial download fails here
            // without any signature check.
            if (fileBytes < MinInstallerBytes)
                return (false, $"file is only {fileBytes} bytes, too small to be the installer");

            // The path is handed to PowerShell via the environment rather than interpolated
            // into the -Command string, so an unusual MSI filename can never break out of the
            // quoting and inject commands. Subject and Issuer come back joined on one line for
            // a single machine-readable result.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            foreach (var arg in new[]
            {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-Command",
                "$s = Get-AuthenticodeSignature -LiteralPath $env:SD_VERIFY_PATH; " +
                "$c = $s.SignerCertificate; " +
                "if ($c) { \"$($s.Status)|$($c.Subject)|$($c.Issuer)\" } else { \"$($s.Status)||\" }",
            })
                psi.ArgumentList.Add(arg);
            // Variable name must match $env:SD_VERIFY_PATH in the command above.
            psi.Environment["SD_VERIFY_PATH"] = path;

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("could not start powershell");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Two-minute ceiling for chain and revocation checks; on timeout the read throws and
            // the catch reports failure.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            // Stdout is read to the end before waiting for exit so a full output pipe cannot stall
            // the process; stderr is redirected but never read.
            var stdout = await proc.StandardOutput.ReadToEndAsync(timeout.Token);
            await proc.WaitForExitAsync(timeout.Token);
            // Trim removes the trailing newline PowerShell writes so the issuer compares exactly.
            return Evaluate(stdout.Trim());
        }
        catch (Exception ex)
        {
            return (false, "signature check failed to run: " + ex.Message);
        }
    }

    /// <summary>
    /// Pure decision over the machine-readable "Status|Subject|Issuer" result, separated from
    /// the process spawn so it is unit-testable.
    /// </summary>
    public static (bool IsValid, string Reason) Evaluate(string line)
    {
        var parts = line.Split('|');
        // A '|' inside a subject or issuer adds a field and makes the result count as unreadable.
        if (parts.Length != 3)
            return (false, "unreadable signature result");
        var (status, subject, issuer) = (parts[0], parts[1], parts[2]);
        // Ordinal and exact, so any status other than "Valid" fails, including unknown or
        // differently cased values.
        if (!string.Equals(status, "Valid", StringComparison.Ordinal))
            return (false, $"signature is {status}");
        // The trailing comma in the expected prefix prevents a longer name that merely starts with
        // the same words from matching.
        if (!subject.StartsWith(ExpectedCommonName, StringComparison.Ordinal))
            return (false, "signed by an unexpected publisher");
        // The issuer only has to contain the marker, a weaker check than the subject prefix.
        if (!issuer.Contains(ExpectedIssuerMarker, StringComparison.Ordinal))
            return (false, "signing certificate has an unexpected issuer");
        return (true, "ok");
    }
}
