// Stand-in for the fax server: the NSX calls, HttpService/NSXResponse/<Function>Response.
// - Login: LoginId and Cookie. A user with MFA (OTP entries or an authenticator) gets 19988550,
//   unless the call brings a Cookie that an MFA login gave; one that must still set up its
//   authenticator (TOTP="1") gets 19988556. RefreshId keeps a LoginId alive, Logout ends it.
// - MFAOpenSession: a LoginId that serves the MFA calls only, and the MFA node with one OTP entry
//   (Type, OTPId, p0) per method. MFASendOTP picks the method; for email and sms it makes a
//   six-digit passcode and "sends" it to the log (at most 5 a session, then 19988551). MFALogin
//   checks the passcode (or the answer, or the authenticator's code) and gives LoginId and Cookie;
//   a wrong one gets 19988546. MFACloseSession drops the MFA session.
// - MFAUtil with OTPType TOTP: Action New gives a new secret's Uri and, with CreateQRCode 1, its QR
//   code as a Base64 PNG in QRCode, and writes the Uri to the log (as a phone's app would read
//   the code); any other Action (Save) with Uri and Test saves that secret when Test is its
//   current code.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using OtpNet;
using QRCoder;

namespace TalriVia.Stubs
{
    public partial class FAX_SERVER
    {
        int nsx(string call)
        {
            switch (call)
            {
                case "NSX/Login": return nsx_login();
                case "NSX/RefreshId": return (login == null) ? fail(INVALID_LOGIN_ID, "No LoginId") : OK;
                case "NSX/Logout":
                    if (login == null)
                        return fail(INVALID_LOGIN_ID, "No LoginId");
                    logins.Remove(login.id);
                    return OK;
                case "NSX/MFAOpenSession": return mfa_open_session();
                case "NSX/MFASendOTP": return mfa_send_otp();
                case "NSX/MFALogin": return mfa_login();
                case "NSX/MFACloseSession":
                    if (login == null || !login.mfa_pending)
                        return fail(INVALID_LOGIN_ID, "No MFA session");
                    logins.Remove(login.id);
                    return OK;
                case "NSX/MFAUtil": return mfa_util();
            }
            return fail(ERROR, "Unknown function " + call);
        }

        int nsx_login()
        {
            string cookie = XmlDoc.GetElementText(fn, "Cookie", "");
            if (login != null)
            {
                tl.AddTag("LoginId", login.id);
                return OK;
            }
            if (!user.cookies.Contains(cookie))
            {
                if (user.totp_required && user.totp_secret == null)
                    return fail(TOTP_SETUP_REQUIRED, "An authenticator app must be set up (TOTP)");
                if (user.has_mfa)
                    return fail(AUTH_REQUIRED, "A one-time passcode is required");
            }
            return new_login(cookie);
        }

        int new_login(string cookie)
        {
            login = new LOGIN { id = Guid.NewGuid().ToString("N"), user = user };
            logins[login.id] = login;
            if (!user.cookies.Contains(cookie))
                user.cookies.Add(cookie = Guid.NewGuid().ToString("N"));
            tl.AddTag("LoginId", login.id);
            tl.AddTag("Cookie", cookie);
            status = "LoginId " + login.id;
            return OK;
        }

        /// <summary>The user's MFA methods in OTPId order (1, 2, ...): the OTP entries, then the authenticator.</summary>
        static List<OTP> mfa_methods(USER u)
        {
            var list = new List<OTP>(u.otps);
            if (u.totp_secret != null)
                list.Add(new OTP { type = "totp", p0 = "FaxServer (" + u.name + ")" });
            return list;
        }

        int mfa_open_session()
        {
            List<OTP> methods = mfa_methods(user);
            if (methods.Count == 0)
                return fail(ERROR, "No MFA method set up");
            login = new LOGIN { id = Guid.NewGuid().ToString("N"), user = user, mfa_pending = true };
            logins[login.id] = login;
            tl.AddTag("LoginId", login.id);
            tl.BeginSection("MFA");
            for (int i = 0; i < methods.Count; i++)
            {
                tl.BeginSection("OTP");
                tl.AddAttr("Type", methods[i].type);
                tl.AddAttr("OTPId", i + 1);
                tl.AddAttr("p0", methods[i].p0);
                tl.EndSection();
            }
            tl.EndSection();
            return OK;
        }

        int mfa_send_otp()
        {
            if (login == null || !login.mfa_pending)
                return fail(INVALID_LOGIN_ID, "No MFA session");
            List<OTP> methods = mfa_methods(user);
            int i = STR_UTIL.GetInt(XmlDoc.GetElementText(fn, "OTPId"), 0);
            if (i < 1 || i > methods.Count)
                return fail(ERROR, "Unknown OTPId");
            login.otp = methods[i - 1];
            if (login.otp.type == "email" || login.otp.type == "sms")
            {
                if (++login.otp_sends > 5)
                    return fail(MAX_OTP_REQUESTS, "Too many passcodes requested; enter the last one");
                passcodes[user.name] = login.passcode = random.Next(1000000).ToString("D6");
                log("Passcode for " + user.name + " by " + login.otp.type + " to " + login.otp.p0 + ": " + login.passcode);
            }
            return OK;
        }

        int mfa_login()
        {
            if (login == null || !login.mfa_pending)
                return fail(INVALID_LOGIN_ID, "No MFA session");
            string otp = XmlDoc.GetElementText(fn, "OTP", "").Trim();
            OTP m = login.otp;
            bool right = m != null && otp.Length > 0 && (m.type == "totp" ? totp_ok(user.totp_secret, otp)
                : m.type == "question" ? string.Equals(otp, m.answer, StringComparison.OrdinalIgnoreCase) : otp == login.passcode);
            if (!right)
                return fail(ACCESS_DENIED, "Wrong passcode");
            logins.Remove(login.id);
            return new_login(null);
        }

        static bool totp_ok(string secret, string code)
        {
            try
            {
                long step;
                return new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out step, VerificationWindow.RfcSpecifiedNetworkDelay);
            }
            catch
            {
                return false;
            }
        }

        int mfa_util()
        {
            if (XmlDoc.GetElementText(fn, "OTPType") != "TOTP")
                return fail(ERROR, "Only OTPType TOTP");
            if (XmlDoc.GetElementText(fn, "Action") == "New")
            {
                string uri = new OtpUri(OtpType.Totp, Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)), user.name, "FaxServer").ToString();
                tl.AddTag("Uri", uri);
                log("New authenticator secret for " + user.name + ": " + uri);
                if (XmlDoc.GetElementText(fn, "CreateQRCode") == "1")
                    tl.AddTag("QRCode", Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(uri, QRCodeGenerator.ECCLevel.M, 5)));
                return OK;
            }
            string secret = Regex.Match(XmlDoc.GetElementText(fn, "Uri", ""), "[?&]secret=([A-Za-z2-7=]+)").Groups[1].Value;
            if (!totp_ok(secret, XmlDoc.GetElementText(fn, "Test", "")))
                return fail(ACCESS_DENIED, "Wrong passcode for " + (secret.Length > 0 ? "this secret" : "a Uri without secret"));
            user.totp_secret = secret;
            status = "Authenticator saved";
            return OK;
        }
    }
}
