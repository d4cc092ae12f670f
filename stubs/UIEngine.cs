// Stands in for the UI engine, which shows a test's dialog to the person at the machine: the dialog's name is printed
// as a prompt and the verdict is read from a TextReader, one line a poll.
namespace UIEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class uiEngineServerInterfaces
    {
        private readonly TextReader input;

        private List<string> errorCodes = new List<string>();

        public uiEngineServerInterfaces(TextReader input) => this.input = input;

        public Task InvokeUI(string dialogName, int mode, string parameter, object data, CancellationToken cancellationToken)
        {
            Console.WriteLine($"{dialogName}>");
            return Task.CompletedTask;
        }

        /// <summary>Reads the verdict: empty while the test is not finished; at the end of input, "Aborted".</summary>
        public async Task<string> GetTestStatus()
        {
            var words = (await input.ReadLineAsync())?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words == null)
            {
                return "Aborted";
            }

            errorCodes = words.Skip(1).ToList();
            return words.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>Gets the error codes given after the verdict.</summary>
        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(errorCodes);
    }
}
