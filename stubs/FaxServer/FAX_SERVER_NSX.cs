// Stand-in for the fax server: the NSX calls (login, keep-alive, logout, MFA and TOTP set-up).
namespace TalriVia.Stubs
{
    public partial class FAX_SERVER
    {
        int nsx(string call)
        {
            return fail(ERROR, "Unknown function " + call);
        }
    }
}
