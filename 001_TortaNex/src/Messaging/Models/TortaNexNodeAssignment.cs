/*
 * Carries one TortaNexNode under the "TortaNexNodeAssignment" tag; Node starts null.
 */
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class TortaNexNodeAssignment
    {
        public string Type { get; set; } = "TortaNexNodeAssignment";
        public TortaNexNode Node { get; set; }
        public TortaNexNodeAssignment() { }
    }
}
