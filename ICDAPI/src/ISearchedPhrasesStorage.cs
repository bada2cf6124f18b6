/*
 * Async contract for storing one searched phrase with its timing and outcome.
 */
using System.Threading.Tasks;

namespace ICDAPI;

public interface ISearchedPhrasesStorage
{
    public Task AsyncPutToSearchPhrasesStorage(string version, string language, string text, double timeTookInMs,
        bool isFound, string sessId);
}
