/*
 * Reference-counts Wwise banks loaded from memory, keyed by the SHA-256 of their bytes, so
 * identical bank data shares one loaded bank. Acquire pins the array while Wwise copies it, and
 * records whether this code loaded the bank or found it already loaded. Dispose decrements the
 * count and unloads only banks this code loaded, and only on the last release. A second Dispose
 * call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace RiskOfInvincible.Audio;

public sealed class SoundBankLease : IDisposable
{
    static readonly Dictionary<string, Bank> loaded = new(StringComparer.Ordinal);
    readonly string key;
    bool disposed;
    SoundBankLease(string key) => this.key = key;
    public static SoundBankLease Acquire(byte[] bytes)
    {
        string key; using (var sha = SHA256.Create()) key = Convert.ToBase64String(sha.ComputeHash(bytes));
        if (!loaded.TryGetValue(key, out var bank))
        {
            // Pinning keeps the managed array at a fixed address while its pointer is passed to
            // Wwise; it is freed in the finally block.
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                var result = AkSoundEngine.LoadBankMemoryCopy(pin.AddrOfPinnedObject(), (uint)bytes.Length, out uint id);
                if (result == AKRESULT.AK_Success) bank = new() { Id = id, Owned = true };
                else if (result == AKRESULT.AK_BankAlreadyLoaded) bank = new() { Id = id };
                else return null;
                loaded.Add(key, bank);
            }
            finally { pin.Free(); }
        }
        bank.Users++; return new(key);
    }
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        if (loaded.TryGetValue(key, out var bank) && --bank.Users > 0) return;
        // Removes the entry on the last release and unloads the bank only when this code loaded
        // it.
        if (loaded.Remove(key) && bank.Owned) AkSoundEngine.UnloadBank(bank.Id, IntPtr.Zero);
    }

    sealed class Bank { public uint Id; public int Users; public bool Owned; }
}
