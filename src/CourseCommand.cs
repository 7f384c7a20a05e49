/*
 * Groups one course's byte arrays: a single header and a list of holes, which starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace SWAMIHelper2
{
    class CourseCommand
    {
        public byte[] Header
        {
            get { return header; }
            set { header = value; }
        }
        private byte[] header;

        public List<byte[]> Holes
        {
            get { return holes; }
            set { holes = value; }
        }
        private List<byte[]> holes = new List<byte[]>();

    }
}
