/*
 * Runs the provider in a console the way Logon UI drives it. It takes the unlock scenario when the
 * first argument is "unlock" and logon otherwise, and it registers itself for provider and tile
 * events. It prints every field descriptor with its state and value, then blocks until the
 * provider reports changed credentials or Enter is pressed. Finally it asks the tile to serialize
 * the logon and prints the outcome. Both Program instances share one static event, so a callback
 * on either instance wakes Main.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using CredentialProvider.V2.Interop;
using SELVEZA.CredentialProvider;

// Does Logon UI's part: loads the provider, shows its tile and asks the tile for the logon.
class Program : ICredentialProviderEvents, ICredentialProviderCredentialEvents
{
    /// <summary>
    /// Static because Main creates a separate Program for each Advise call. It is a manual-reset
    /// event, so once set it stays set and WaitOne returns at once.
    /// </summary>
    static readonly ManualResetEvent changed = new ManualResetEvent(false);

    public int CredentialsChanged(IntPtr upAdviseContext)
    {
        Console.WriteLine($"CredentialsChanged({upAdviseContext})");
        changed.Set();
        return 0;
    }

    static void Main(string[] args)
    {
        var scenario = args.Length > 0 && args[0] == "unlock" ? _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION : _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON;
        ICredentialProvider provider = new SELVEZACredentialProvider();
        // The HRESULT is printed in hex, so a refusal such as E_NOTIMPL shows as 80004001.
        Console.WriteLine($"SetUsageScenario({scenario}): {provider.SetUsageScenario(scenario, 0):X}");
        provider.Advise(new Program(), (IntPtr)1);

        provider.GetCredentialAt(0, out var tile);
        provider.GetFieldDescriptorCount(out var count);
        for (uint i = 0; i < count; i++)
        {
            provider.GetFieldDescriptorAt(i, out var pointer);
            // PtrToStructure copies the label into a managed string first. DestroyStructure then
            // frees the native label string, and FreeCoTaskMem frees the block itself, as Logon UI
            // does with memory from GetFieldDescriptorAt.
            var field = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pointer);
            Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pointer);
            Marshal.FreeCoTaskMem(pointer);
            tile.GetFieldState(i, out var state, out var interactive);
            string value;
            if (field.cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE)
            {
                tile.GetBitmapValue(i, out var bitmap);
                value = $"bitmap 0x{bitmap.ToInt64():X}";
            }
            else
            {
                tile.GetStringValue(i, out value);
            }
            Console.WriteLine($"field {field.dwFieldID}: {field.cpft} \"{field.pszLabel}\", {state}, {interactive}: {value}");
        }

        provider.GetCredentialCount(out var credentials, out var defaultCredential, out var autoLogon);
        Console.WriteLine($"GetCredentialCount: {credentials}, default {defaultCredential:X}, auto-logon {autoLogon}");
        tile.Advise(new Program());

        Console.WriteLine("Waiting for CredentialsChanged, or Enter to submit");
        // The thread is a background thread, so a ReadLine still pending does not keep the process
        // alive after Main returns.
        new Thread(() => { Console.ReadLine(); changed.Set(); }) { IsBackground = true }.Start();
        changed.WaitOne();

        var result = tile.GetSerialization(out var response, out var serialization, out var status, out var icon);
        Console.WriteLine($"GetSerialization: {result:X}, {response}, {serialization.cbSerialization} bytes, {icon}: {status}");
        tile.UnAdvise();
        provider.UnAdvise();
    }
}
