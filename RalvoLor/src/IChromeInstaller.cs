/*
 * Declares the Chrome steps an installer offers: opening the extension manager and login, then
 * reading, removing and loading extension records.
 */
using System.Collections.Generic;

namespace RalvoLor {
  public interface IChromeInstaller {
    void OpenManager();
    void PrepareReplacement();
    IList<ExtensionRecord> ReadInstalled();
    bool ResumeVerified(string id);
    void RemoveCopy(ExtensionRecord candidate);
    ExtensionRecord Load(bool replace);
    void OpenLogin();
  }
}
