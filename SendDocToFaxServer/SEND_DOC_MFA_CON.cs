/*
 * Maps the members of NSX_CLIENT_MFA_CON onto this program's state. Login id, cookie, account and
 * password are read from and written to Program.global_config, so Main must have built that config
 * before any member is used. Log messages go to Program.log_write, and requests go to the last
 * used server URL when get_valid_LastUsedServerUrl returns one, otherwise to ServerUrl.
 */
using System;
using System.Net;
using System.Xml;

namespace TalriVia {
  class SEND_DOC_MFA_CON : NSX_CLIENT_MFA_CON {

    public override string login_id {
      get {
        return Program.global_config.nsx_login_id;
      }
      set {
        Program.global_config.nsx_login_id = value;
      }
    }

    public override string cookie {
      get {
        return Program.global_config.LoginCookie;
      }
      set {
        Program.global_config.LoginCookie = value;
      }
    }
    public override string app_title {
      get {
        return Program.APP_TITLE;
      }
    }
    public override Uri server_uri {
      get {
        var url = Program.global_config.get_valid_LastUsedServerUrl();
        // A null from the last-used lookup falls back to the configured ServerUrl; a URL that is
        // not valid makes the Uri constructor throw.
        return new Uri(url != null ? url : Program.global_config.ServerUrl);
      }
    }

    public override string account_id {
      get {
        return Program.global_config.UserName;
      }
    }

    public override string password {
      get {
        return Program.global_config.Password;
      }
    }

    public override void log_write(string message) {
      Program.log_write(message);
    }

    public override void log_write(XmlDocument com_xml, Uri uri, bool is_send) {
    }

    public override void send_bg_request(HTTP_TAGLIST tl) {
      try {
        HttpWebRequest req = null;
        // Background request with a 5 second timeout to the server in use; failures are only logged.
        tl.http_send(ref req, server_uri.OriginalString, 5);
      } catch (Exception ex) {
        log_write(ex.ToString());
      }
    }
  }
}
