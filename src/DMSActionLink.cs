/*
 * Plain holder for an action name, a parameter and a data string, with no behavior.
 */
using System;

namespace TorroNix
{
    public class DMSActionLink
    {
        public DMSActionLink()
        {
        }

        public string Action { get; set; }

        public string Param { get; set; }

        public string Data { get; set; }
    }
}
