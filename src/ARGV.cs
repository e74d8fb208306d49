/*
 * Pairs an Option string with a Parameter string in settable properties. Both start null, and
 * nothing here parses, checks or links them.
 */
using System;

namespace AurixFlasher
{
    public class ARGV
    {
        //.......................................................................
        public ARGV()
        { }

        //---------------------------------------------------------------
        // list properties
        //---------------------------------------------------------------
        public String Option { get; set; }
        
        public String Parameter { get; set; }

    }
}
