/*
 * Lazily splits a PCL 6 stream into commands: nothing is read until enumeration starts, then the
 * stream header is parsed and yielded first, then operations are parsed and yielded one by one
 * until an EndSession operation, which is itself yielded before the loop ends.
 */
using SecurePullPrint.JobParser;
using System.Collections.Generic;
using System.IO;

namespace SecurePullPrint.JobParser
{
    public static class Pcl6StreamParser
    {
        public static IEnumerable<IPrintCommand> Parse(Stream stream)
        {
            var streamHeader = new Pcl6StreamHeader();
            streamHeader.Parse(stream);
            yield return streamHeader;

            var counter = 0;
            
            while (true)
            {
                var op = new Pcl6Operation();
                op.Parse(stream);
                // counter is zero only for the first operation, so BeginSession is accepted there
                // and nowhere later.
                if (op.Operator == Pcl6Tag.BeginSession && counter > 0)
                {
                    throw new PclParserException("In PCL6 stream 'BeginSession' should follow stream header", null)
                    {
                        OffloadedBytes = op.GetBytes(),
                        LeftoverStream = stream
                    };
                }

                yield return op;


                if (op.Operator == Pcl6Tag.EndSession) break;
                counter++;
            }
        }
    }
}
