// Stand-in for the two cmdlets of PowerShell's Security snap-in that the assessor calls, which are Windows-only.
using System;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;

namespace Microsoft.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "ExecutionPolicy")]
    public class SetExecutionPolicyCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public ExecutionPolicy ExecutionPolicy { get; set; }

        [Parameter]
        public ExecutionPolicyScope Scope { get; set; }

        protected override void ProcessRecord()
        {
            Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", ExecutionPolicy.ToString());
        }
    }

    // The signature block at a script's end holds a detached CMS signature of the UTF-8 text before it.
    [Cmdlet(VerbsCommon.Get, "AuthenticodeSignature")]
    public class GetAuthenticodeSignatureCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public byte[] Content { get; set; }

        [Parameter(Mandatory = true)]
        public string SourcePathOrExtension { get; set; }

        protected override void ProcessRecord()
        {
            string path = SourcePathOrExtension;
            string[] parts = new StreamReader(new MemoryStream(Content)).ReadToEnd().Split(new[] { "# SIG # Begin signature block", "# SIG # End signature block" }, StringSplitOptions.None);
            if (parts.Length != 3)
            {
                WriteSignature(path, 0x800B0100u);
                return;
            }
            try
            {
                var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(parts[0])), true);
                cms.Decode(Convert.FromBase64String(parts[1].Replace("#", "")));
                cms.CheckSignature(true);
                WriteSignature(path, 0u, cms.SignerInfos[0].Certificate);
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                WriteSignature(path, 0x80096010u);
            }
        }

        // Signature has only internal constructors: (filePath, error) and (filePath, error, signer).
        private void WriteSignature(params object[] args)
        {
            WriteObject(Activator.CreateInstance(typeof(Signature), BindingFlags.Instance | BindingFlags.NonPublic, null, args, null));
        }
    }
}
