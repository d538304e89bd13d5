/*
 * Asks the TPM Base Services library for the TPM device details and records the outcome as ok,
 * none or error, along with the raw result code, for output as JSON. Read does not throw when the
 * library or its entry point is missing; those cases become error with a Detail text. Version,
 * interface type and revision stay zero unless the call succeeds.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavito.PcAuth {
  sealed class TpmInfo {
    public string State;   // ok | none | error
    public uint TbsResult;
    public uint Version;
    public uint InterfaceType;
    public uint ImpRevision;
    public string Detail;

    public JsonObj ToJson() {
      // tbsResult is written as 0x plus eight upper-case hex digits; versionText maps 2 to 2.0, 1
      // to 1.2, and anything else, including the zero left after a failure, to unknown.
      return new JsonObj()
        .S("state", State)
        .S("tbsResult", "0x" + TbsResult.ToString("X8"))
        .N("version", Version)
        .S("versionText", Version == 2 ? "2.0" : (Version == 1 ? "1.2" : "unknown"))
        .N("interfaceType", InterfaceType)
        .N("impRevision", ImpRevision)
        .S("detail", Detail);
    }
  }

  // TPM の有無の読み取り。『TPM なし』は none であって、error とは分ける。
  static class Tpm {
    public const uint TBS_SUCCESS = 0;
    public const uint TBS_E_TPM_NOT_FOUND = 0x8028400F;

    private struct TPM_DEVICE_INFO {
      public uint structVersion;
      public uint tpmVersion;
      public uint tpmInterfaceType;
      public uint tpmImpRevision;
    }

    [DllImport("tbs.dll")] private static extern uint Tbsi_GetDeviceInfo(uint size, out TPM_DEVICE_INFO info);

    public static TpmInfo Read() {
      var r = new TpmInfo();
      try {
        TPM_DEVICE_INFO info;
        // The size argument is the marshalled size of the four-field struct.
        var rc = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf(typeof(TPM_DEVICE_INFO)), out info);
        r.TbsResult = rc;
        if (rc == TBS_SUCCESS) {
          r.State = "ok";
          r.Version = info.tpmVersion;
          r.InterfaceType = info.tpmInterfaceType;
          r.ImpRevision = info.tpmImpRevision;
        } else if (rc == TBS_E_TPM_NOT_FOUND) {
          r.State = "none";
        } else {
          // Other codes are kept in TbsResult, so the cause can still be read from the JSON.
          r.State = "error";
        }
      } catch (DllNotFoundException ex) {
        // TbsResult stays 0 here, so the JSON shows 0x00000000 next to state error, and Detail
        // carries the cause.
        r.State = "error";
        r.Detail = "tbs.dll not found: " + ex.GetType().Name;
      } catch (EntryPointNotFoundException ex) {
        r.State = "error";
        r.Detail = "Tbsi_GetDeviceInfo not found: " + ex.GetType().Name;
      }
      return r;
    }
  }
}
