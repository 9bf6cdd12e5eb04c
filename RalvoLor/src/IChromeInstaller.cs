using System.Collections.Generic;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RalvoLor {
  /// <summary>
  /// Chrome profile operations driven during replacement, from opening the extensions page to
  /// login.
  /// </summary>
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
