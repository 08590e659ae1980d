/*
 * An immutable pair of a numeric result and an error text, both fixed at construction and exposed
 * read-only.
 */
namespace UVOutliner.LongOperation
{
    public class LongResult
    {
        private string __Error;
        private long __Result;

        public LongResult(long Result, string Error)
        {
            this.__Result = Result;
            this.__Error = Error;
        }

        public string Error
        {
            get
            {
                return this.__Error;
            }
        }

        public long Result
        {
            get
            {
                return this.__Result;
            }
        }
    }
}
