/*
 * Loads a signed PowerShell config script into one shared runspace and later runs its
 * Invoke-DeviceRiskAssessment command, passing each returned attribute to a native library. Load
 * checks for admin rights, verifies the Authenticode signature of the file's bytes, sets the
 * process execution policy and runs the script. Execute then calls the command in that same
 * runspace and forwards the resulting hashtable's pairs through SetDeviceRiskAssessmentAttribute.
 * Both methods report failure by returning 1 after handing the exception message to
 * SetErrorMessage, and return 0 on success.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Management.Automation;


public static class DeviceRiskAssessor
{
    /// <summary>
    /// Guards lazy creation of ms_runspace so concurrent first callers open only one runspace.
    /// </summary>
    private static object ms_runspaceLock = new object();
    private static System.Management.Automation.Runspaces.Runspace ms_runspace;

    /// <summary>
    /// Guards ms_configLoaded and serializes Load against Execute, so a run never overlaps a
    /// reload.
    /// </summary>
    private static object ms_configLoadedLock = new object();
    private static bool ms_configLoaded = false;

    /// <summary>
    /// Native callback that receives the message of any exception caught in Load or Execute.
    /// </summary>
    [DllImport("dra.dll")]
    public static extern void SetErrorMessage(string errorMessage);

    [DllImport("dra.dll")]
    public static extern void SetDeviceRiskAssessmentAttribute(string name, string value);

    /// <summary>
    /// Created and opened on first access, then reused, so state set by Load's script and execution
    /// policy is visible to Execute.
    /// </summary>
    private static System.Management.Automation.Runspaces.Runspace Runspace
    {
        get
        {
            lock (ms_runspaceLock)
            {
                if (ms_runspace == null)
                {
                    ms_runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace();
                    ms_runspace.Open();
                }
            }

            return ms_runspace;
        }
    }

    /// <summary>
    /// Throws unless the content has a valid signature whose signer certificate is within its
    /// validity window at the current UTC time; returning normally means it passed.
    /// </summary>
    private static void VerifySignature(string configFilePath, byte[] content)
    {
        using (PowerShell ps = PowerShell.Create())
        {
            ps.Runspace = Runspace;
            ps.AddCommand("Get-AuthenticodeSignature")
                .AddParameter("Content", content)
                .AddParameter("SourcePathOrExtension", configFilePath);
            // A single Signature object is expected; any other count or type is rejected before
            // its status is read.
            var results = ps.Invoke();
            if (results.Count != 1)
            {
                throw new ApplicationException("Get-AuthenticodeSignature returned exepected number of objects.");
            }
            var signature = results[0].BaseObject as System.Management.Automation.Signature;
            if (signature == null)
            {
                throw new ApplicationException("Get-AuthenticodeSignature returned exepected object type.");
            }
            if (signature.Status != System.Management.Automation.SignatureStatus.Valid)
            {
                throw new ApplicationException("Config file '" + configFilePath + "' does not have a valid signature.");
            }
            var cert = signature.SignerCertificate;
            if (cert.NotBefore > System.DateTime.UtcNow)
            {
                throw new ApplicationException("Config file '" + configFilePath + "' signing cert not yet valid.");
            }
            if (cert.NotAfter < System.DateTime.UtcNow)
            {
                throw new ApplicationException("Config file '" + configFilePath + "' signing cert has expired.");
            }
        }
    }

    /// <summary>
    /// Process scope changes the policy only for this process, not machine or user settings.
    /// </summary>
    private static void SetExecutionPolicy()
    {
        using (PowerShell ps = PowerShell.Create())
        {
            ps.Runspace = Runspace;
            ps.AddCommand("Set-ExecutionPolicy")
                .AddParameter("Scope", "Process")
                .AddParameter("ExecutionPolicy", "Unrestricted");
            ps.Invoke();
        }
    }

    private static void verifyAdminPermission()
    {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new ApplicationException("Process must have elevated/admin permission.");
        }
    }

    /// <summary>
    /// Returns 0 when the script ran, or 1 after reporting the error.
    /// </summary>
    public static int Load(string configFilePath)
    {
        int ret = 0;
        try
        {
            verifyAdminPermission();
            lock (ms_configLoadedLock)
            {
                // Cleared first, so a failed reload leaves Execute refusing to run rather than
                // using an earlier config.
                ms_configLoaded = false;
                // The bytes are read once and the same buffer is verified and executed, so the
                // file changing on disk after the check cannot alter what runs.
                byte[] content = System.IO.File.ReadAllBytes(configFilePath);
                VerifySignature(configFilePath, content);
                SetExecutionPolicy();
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = Runspace;
                    // Definitions made by the script stay in the shared runspace, where Execute
                    // looks up Invoke-DeviceRiskAssessment.
                    ps.AddScript(new System.IO.StreamReader(new System.IO.MemoryStream(content)).ReadToEnd()).Invoke();
                }
                ms_configLoaded = true;
            }
        }
        catch(Exception e)
        {
            SetErrorMessage(e.Message);
            ret = 1;
        }
        return ret;
    }

    /// <summary>
    /// Requires a prior successful Load; returns 0 after all attributes are sent, or 1 after
    /// reporting the error.
    /// </summary>
    private static int Execute(string unused)
    {
        int ret = 0;
        try
        {
            verifyAdminPermission();
            lock (ms_configLoadedLock)
            {
                if (!ms_configLoaded)
                {
                    throw new ApplicationException("Config not loaded.");
                }

                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = Runspace;
                    ps.AddCommand("Invoke-DeviceRiskAssessment");
                    // Started asynchronously so the wait below can give up after 40 seconds
                    // instead of blocking indefinitely.
                    var asyncResult = ps.BeginInvoke();
                    // wait for no more than the specified number of seconds for the command execution to complete
                    if (!asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(40)))
                    {
                        throw new ApplicationException("Invoke-DeviceRiskAssessment did not complete within allowed time.");
                    }
                    var results = ps.EndInvoke(asyncResult);
                    // Any entry on the error stream fails the run, even if the command also
                    // returned output; the messages are joined with commas.
                    if (ps.Streams.Error.Count > 0)
                    {
                        var errors = new System.Collections.Generic.List<string>();
                        foreach (var err in ps.Streams.Error)
                        {
                            errors.Add(err.ToString());
                        }
                        throw new ApplicationException("Script execution error: " + string.Join(",", errors.ToArray()));
                    }
                    if (results.Count != 1)
                    {
                        throw new ApplicationException("Invoke-DeviceRiskAssessment returned exepected number of objects.");
                    }
                    var attrs = results[0].BaseObject as System.Collections.Hashtable;
                    if (attrs == null)
                    {
                        throw new ApplicationException("Invoke-DeviceRiskAssessment returned unexepected object type.");
                    }
                    // Sorting by key sends attributes in a stable order from run to run.
                    foreach (var kvp in attrs.OfType<System.Collections.DictionaryEntry>().OrderBy(kvp => kvp.Key))
                    {
                        // Convert.ToString turns a null value into an empty string rather than
                        // throwing.
                        SetDeviceRiskAssessmentAttribute(kvp.Key.ToString(), Convert.ToString(kvp.Value));
                    }
                }
            }
        }
        catch (Exception e)
        {
            SetErrorMessage(e.Message);
            ret = 1;
        }
        return ret;
    }
}
