/*
 * Contract for a parsed event: its column values, two data-filling steps, and formatted output of
 * chosen columns.
 */
using System.Collections.Generic;

namespace secRMMParsing
{
    public interface secRMMEventInterface
    {
        List<string> ListColumValues { get; }
		void AddCommonData();
		void AddUnCommonData();
        string Output(string stringColumns_in, string stringFormat_in);
    }
}
