/*
 * Runs InfValidator.exe on an INF path and reports whether it exited with code zero, together with
 * every line it wrote to standard output. The validator type chosen at construction decides the
 * two boolean flags passed after the quoted path.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;

    public sealed class InfValidator
    {
        private readonly InfValidatorType validatorType;

        public InfValidator( InfValidatorType validatorType) 
        {
            this.validatorType = validatorType;
        }

        public async Task<dynamic> ValidateAsync(string path, bool hasNoRS4andisDUA = false)
        {
            dynamic output = new ExpandoObject();
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException("path");

            using var p = new Process {StartInfo = {FileName = "InfValidator.exe", Arguments = GetArguments(path, hasNoRS4andisDUA), UseShellExecute = false, RedirectStandardOutput = true}};

            p.Start();

            var notes = new List<string>();

            while (!p.StandardOutput.EndOfStream) notes.Add(await p.StandardOutput.ReadLineAsync());

            p.WaitForExit();

            // Exit code zero is the only success; any other code sets IsDeclarative to false.
            output.IsDeclarative = p.ExitCode == 0;

            output.Notes = notes.AsEnumerable();

            return output;
        }

        internal string GetArguments(string path, bool hasNoRS4andisDUA = false)
        {
            // Booleans format as True and False, e.g. Universal with the extra flag on gives
            // "x.inf" True False true.
            string formatStr = "\"{0}\" {1} {2}";
            if (hasNoRS4andisDUA)
                formatStr = "\"{0}\" {1} {2} true";
            if (path != null)
                path = path.Replace("\"", string.Empty);

            switch (validatorType)
            {
                case InfValidatorType.Normal:
                    return string.Format(formatStr, path, false, false);
                case InfValidatorType.DownlevelOnly:
                    return string.Format(formatStr, path, false, true);
                case InfValidatorType.Universal:
                    return string.Format(formatStr, path, true, false);
            }

            // Reached only for a validatorType outside the three listed values.
            throw new ArgumentOutOfRangeException("validatorType");
        }
    }
}
