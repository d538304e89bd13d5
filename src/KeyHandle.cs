/*
 * Carries the outcome of a key lookup. KeyFailure holds a code and an optional kind for errors the
 * key store raises. KeyHandle holds the opened CNG key plus the status fields that Describe writes
 * to JSON.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Quavito.PcAuth
{
    internal sealed class KeyFailure : Exception
    {
        public readonly string Code;
        public readonly string Kind;
        public KeyFailure(string code, string detail) : base(detail) { Code = code; Kind = null; }
        public KeyFailure(string code, string kind, string detail) : base(detail) { Code = code; Kind = kind; }
    }

    internal sealed class KeyHandle : IDisposable
    {
        public CngKey Key;
        public string KeyType;   // TPM | software | absent
        public string TpmState;
        public bool Created;
        public long ElapsedMs;
        public string Mark;
        public bool Recreated;   // abnormal recovery occurred while getting a handle
        public string RecreateReason;
        public string Prev;      // NOT_FOUND | FOUND_SW | FOUND_OTHER
        public string Check;     // ok | TAMPERED
        /// <summary>
        /// Sets Key to null after disposing it, so a second Dispose does nothing.
        /// </summary>
        public void Dispose() { if (Key != null) Key.Dispose(); Key = null; }
    }
}
