/*
 * Fixes the environment-dependent names in one place. The pipe name and the key name both come
 * from Prefix, with "-test" appended only when IsTest is set. IsTest also turns machine-scoped
 * keys off and moves the registry mark from LocalMachine to CurrentUser under a differently cased
 * subkey path. In this build IsTest is false, so the pipe and the key are both named exactly
 * Prefix.
 */
using System;
using Microsoft.Win32;

namespace Quavito.PcAuth
{
    /// <summary>Single source of truth for environment-dependent names.</summary>
    internal static class Config
    {
        public const string Prefix = "quavito-pcauth-v1";
        public const string HostVersion = "0.3.3";
        public const int MaxMessageBytes = 4096;
        public const bool IsTest = false;
        public const string BuildKind = "prod";
        public const string ServiceDisplayName = "QuavitoPcAuth";

        public static string PipeName() { return IsTest ? Prefix + "-test" : Prefix; }
        public static string KeyName() { return IsTest ? Prefix + "-test" : Prefix; }
        public static bool UseMachineKey() { return !IsTest; }
        public static RegistryKey MarkHive() { return IsTest ? Registry.CurrentUser : Registry.LocalMachine; }
        public static string MarkSubKey() { return IsTest ? @"Software\Quavito\PcAuth" : @"SOFTWARE\Quavito\PcAuth"; }
        public static string TpmSim() { return null; }
        public static int ExpectedServerPid()
        {
            return 0;
        }
    }
}
