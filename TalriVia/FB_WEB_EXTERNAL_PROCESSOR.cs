/*
 * Request handler contract: startup takes named arguments, process handles a parsed request,
 * shutdown ends it.
 */
using System.Collections.Generic;

namespace TalriVia {
public abstract class FB_WEB_EXTERNAL_PROCESSOR {
	
    public abstract void startup  (Dictionary<string,object> args);
    public abstract void shutdown ();
    public abstract void process  (FB_HTTP_REQUEST request);
	
} // class FB_WEB_EXTERNAL_PROCESSOR

} // namespace
