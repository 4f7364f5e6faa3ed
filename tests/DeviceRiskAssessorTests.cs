/*
 * Tests run the example host as a separate dotnet process. Each case writes a PowerShell config to
 * a new temp file, optionally signs it with a throwaway self-signed ECDSA certificate, runs
 * example.dll on that path and compares the trimmed standard output with the expected text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

// Each case runs the example host on a config and reads what the dra.dll stand-in printed.
public class DeviceRiskAssessorTests
{
    private static string Config(string body)
    {
        // The body becomes the only statement of Invoke-DeviceRiskAssessment, so a body such as
        // "1; 2" makes the function emit two objects.
        return "function Invoke-DeviceRiskAssessment\n{\n    " + body + "\n}\n";
    }

    [Fact]
    public void LoadAndExecuteReportAttributesSortedByName()
    {
        Assert.Equal("alpha=1\nzeta=z", Run(Sign(Config("@{ zeta = 'z'; alpha = 1 }"), -1, 1), out _));
    }

    [Theory]
    [InlineData(false, false, 0, 0, "does not have a valid signature.")]
    [InlineData(true, true, -1, 1, "does not have a valid signature.")]
    [InlineData(true, false, -2, -1, "signing cert has expired.")]
    [InlineData(true, false, 1, 2, "signing cert not yet valid.")]
    public void LoadRefusesConfig(bool signed, bool tampered, int notBeforeDays, int notAfterDays, string message)
    {
        string config = Config("@{ zeta = 'z' }");
        config = signed ? Sign(config, notBeforeDays, notAfterDays) : config;
        // Tampering happens after signing, so the signed text no longer matches the signature; an
        // unsigned config has no signature block, so the text does not split into the three parts
        // the check needs.
        config = tampered ? config.Replace("zeta", "beta") : config;
        string output = Run(config, out string path);
        // The error text embeds the temp path, which is why Run returns it through an out
        // parameter.
        Assert.Equal("error: Config file '" + path + "' " + message + "\nerror: Config not loaded.", output);
    }

    [Theory]
    [InlineData("Write-Error 'broken'", "Script execution error: broken")]
    [InlineData("1; 2", "Invoke-DeviceRiskAssessment returned exepected number of objects.")]
    [InlineData("'text'", "Invoke-DeviceRiskAssessment returned unexepected object type.")]
    public void ExecuteRefusesResult(string body, string message)
    {
        Assert.Equal("error: " + message, Run(Sign(Config(body), -1, 1), out _));
    }

    private static string Sign(string script, int notBeforeDays, int notAfterDays)
    {
        using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            // Validity days are offsets from now: -2 and -1 give a certificate that expired
            // yesterday, while 1 and 2 give one valid only from tomorrow.
            var now = DateTimeOffset.UtcNow;
            var request = new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256);
            using (X509Certificate2 cert = request.CreateSelfSigned(now.AddDays(notBeforeDays), now.AddDays(notAfterDays)))
            {
                var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(script)), true);
                // EndCertOnly embeds the signer certificate, which the verifier reads from
                // SignerInfos[0].Certificate.
                cms.ComputeSignature(new CmsSigner(cert) { IncludeOption = X509IncludeOption.EndCertOnly });
                return script + "# SIG # Begin signature block\n# " + Convert.ToBase64String(cms.Encode()) + "\n# SIG # End signature block\n";
            }
        }
    }

    private static string Run(string config, out string path)
    {
        // Each run gets its own subdirectory, so cases never overwrite one another's config.ps1.
        path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config.ps1");
        File.WriteAllText(path, config);
        string example = Path.Combine(AppContext.BaseDirectory, "example.dll");
        using (Process process = Process.Start(new ProcessStartInfo("dotnet", new[] { example, path }) { RedirectStandardOutput = true }))
        {
            // Trim drops the final newline, so expected strings join their lines with a single \n.
            return process.StandardOutput.ReadToEnd().Trim();
        }
    }
}
