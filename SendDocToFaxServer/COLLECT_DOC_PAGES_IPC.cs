/*
 * Collects file names that arrive over a named string IPC channel. The constructor opens the
 * server with ipc_callout as its handler, and get_names empties the list. Both lock on the list.
 * send_file_to_ipc_server is the client side on the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalriVia
{
    class COLLECT_DOC_PAGES_IPC : IDisposable
    {
        /// <summary>
        /// Server and client reach each other only while both use this same name.
        /// </summary>
        private const string IPC_NAME = "DOC-NYDHJ5G6B7S479SU";

        private SIMPLE_STR_IPC_SERVER ipc_server;
        private List<string> name_list;



        public COLLECT_DOC_PAGES_IPC()
        {
            name_list = new List<string>();
            ipc_server = new SIMPLE_STR_IPC_SERVER();
            ipc_server.open(IPC_NAME, new SIMPLE_STR_DELEGATE(ipc_callout), false);
        }



        public void Dispose()
        {
            if (ipc_server != null)
            {
                ipc_server.close();
                ipc_server = null;
            }
        }


        public static bool send_file_to_ipc_server(string filename)
        {
            // step records progress: 1 after the connection opens, 2 after the send. Exceptions
            // are swallowed, so step alone shows how far it got.
            int step = 0;
            SIMPLE_STR_IPC_CLIENT c = new SIMPLE_STR_IPC_CLIENT();

            try
            {
                c.open(IPC_NAME, 0u, false);

                step++;

                if (!String.IsNullOrEmpty(filename))
                    c.process_xml(filename, 1000u);

                step++;
            }
            catch
            {
            }

            // The client is closed only if open succeeded. An empty filename skips the send but
            // still returns true.
            if (step > 0)
                c.close();

            return(step > 1);
        }





        public string[] get_names()
        {
            string[] r_names;

            lock (name_list)
            {
                // Returns null rather than an empty array. Copying and clearing under one lock
                // hands out each name exactly once.
                if (name_list.Count == 0)
                    r_names = null;
                else
                {
                    r_names = name_list.ToArray();
                    name_list.Clear();
                }
            }

            return(r_names);
        }



        private string ipc_callout(string input_string)
        {
            lock (name_list)
                name_list.Add(input_string);

            Program.log_write("File '" + input_string + "' accepted by IPC server");
            return(String.Empty);
        }
    }
}
