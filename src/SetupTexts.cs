/*
 * Holds the Japanese text for the setup dialogs: the titles, the install and uninstall
 * confirmation bodies, the notice shown when the elevation prompt is declined, and the result
 * messages. The result builders take an error code that is null on success. A non-null code is
 * shown in brackets, followed by advice picked from the same Hint table for both install and
 * uninstall, and then the support pointer.
 */
using System;

namespace Quavito.PcAuth {
  static class SetupTexts {
    private const string TitleTag = "";
    public const string InstallTitle = "なんツク PC認証アプリを入れる";
    public const string UninstallTitle = "なんツク PC認証アプリを消す";
    public const string DoneTitle = "なんツク PC認証アプリ";

    public const string UninstallBody =
      "PC認証アプリを消します。消すと、なんツクのChrome拡張はこのPCで使えなくなります。\n"
      + "\n"
      + "無料期間を1台1回にするための小さな鍵が、このPCに1つ残ります"
      + "（PCの製造番号やWindowsのIDではありません）。"
      + "鍵の消し方は https://quavito.example/support/ をご覧ください。\n"
      + "\n"
      + "消す時は［はい］を押してください。";

    public const string UacCancelledBody = "Windows の確認で［いいえ］が押されたので、何も変えていません。";

    /// <summary>
    /// A null installedVersion means nothing is installed yet, so the replacement sentence is left
    /// out; any other value adds a paragraph saying that version will be replaced by this one.
    /// </summary>
    public static string InstallBody(string installedVersion) {
      var from = installedVersion == null ? "" :
        ("\n\nいま入っている版 " + installedVersion + " を、この版 0.3.3 に入れ替えます。");
      return "なんツクのChrome拡張を、このPCで使うためのアプリです（版 0.3.3）。" + from + "\n"
        + "\n"
        + "■ このアプリがする事\n"
        + "・このPCの番号（PC番号）を出します\n"
        + "・拡張から頼まれた決まった形の文に、このPCの鍵で署名します\n"
        + "・このアプリはネットにつながりません（このPCの中だけで動きます）\n"
        + "\n"
        + "■ 送るデータ（送るのは拡張機能です）\n"
        + "契約番号・PC番号・ツール名と、確かめ用の技術データ（署名・時刻・乱数・鍵の種類など。"
        + "人が読んでも意味のない数字や記号）を、なんツクの名簿に送ります。"
        + "店舗名・商品・売上・注文は送りません。\n"
        + "\n"
        + "■ PCに残る物\n"
        + "無料期間を1台1回にするための小さな鍵を、このPCに1つ作ります。アプリを消しても鍵は残ります"
        + "（PCの製造番号やWindowsのIDではありません）。\n"
        + "\n"
        + "■ 規約とプライバシー\n"
        + "利用規約: 拡張の『契約とパソコン』→『困った時』から読めます\n"
        + "プライバシー: https://quavito.example/privacy/\n"
        + "\n"
        + "入れる時は［はい］を押してください。このあと Windows の確認が1回出ます。";
    }

    /// <summary>
    /// Null code is the success case and tells the user to go back to the browser screen; any other
    /// code is echoed and followed by Hint's advice, so callers must pass null only on success.
    /// </summary>
    public static string InstallDoneBody(string code) {
      if (code == null) {
        return "入れました（版 0.3.3）。\n"
          + "\n"
          + "Chrome の画面にもどってください。『はじめに』の画面なら自動で続きます。"
          + "ほかの画面では「もう一度確かめる」を押してください。";
      }
      return "入れられませんでした（" + code + "）。\n"
        + "\n"
        + Hint(code) + "\n"
        + "\n"
        + "くわしくは https://quavito.example/support/ をご覧ください。";
    }

    /// <summary>
    /// pendingReboot only matters on success, where it appends a note that leftover files are
    /// removed at restart; on failure it is ignored.
    /// </summary>
    public static string UninstallDoneBody(string code, bool pendingReboot) {
      if (code == null) {
        return "PC認証アプリを消しました。"
          + (pendingReboot ? "\n\n残りのファイルは、PCを再起動した時に消えます。" : "");
      }
      return "消せませんでした（" + code + "）。\n"
        + "\n"
        + Hint(code) + "\n"
        + "\n"
        + "くわしくは https://quavito.example/support/ をご覧ください。";
    }

    /// <summary>
    /// Exact codes are matched first, then the SERVICE prefix, and anything else gets a plain retry
    /// line. code must be non-null, because StartsWith is called on it.
    /// </summary>
    private static string Hint(string code) {
      switch (code) {
        case "NEED_ADMIN":
          return "管理者の権限が要ります。Windows の確認で［はい］を押してください。";
        case "DATA_DIR_UNSAFE":
        case "DIR_UNSAFE":
          return "C:\\ProgramData\\Quavito（または C:\\Program Files\\Quavito）のフォルダが、"
            + "ほかの人の物か特別な形になっています。フォルダを消してから、もう一度入れてください。";
        case "HOST_STUCK":
        case "FILE_LOCKED":
          return "前の版のアプリが止まりませんでした。PCを再起動してから、もう一度ためしてください。";
      }
      // Ordinal comparison, so the prefix is case-sensitive; for example SERVICE_START gets the
      // antivirus advice but service_start falls through to the retry line.
      if (code.StartsWith("SERVICE", StringComparison.Ordinal)) {
        return "Windows のサービスを動かせませんでした。ウイルス対策ソフトに止められていないか見てください。";
      }
      return "もう一度ためしてください。";
    }
  }
}
