// Stand-in for CMD.EXE, the Windows command shell, which this host lacks and which Mono therefore cannot start as the
// AppDisk plug-in (052) names it ("CMD.exe /C "<tool>" < "<in>" > "<out>""). Found on PATH, it runs the command
// after /C: the program with its arguments, its standard input read from the file after "<" and its standard output
// written to the file after ">" (else inherited), and returns the program's exit code. CMD's quotes around the whole
// command and around each path are taken off as CMD takes them off; the program is started through Mono's own
// process start, which runs a managed .exe. Only these forms of a command line are understood.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cmd
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("/C", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: CMD.exe /C command [< input] [> output]");
                return 1;
            }

            string input = null, output = null;
            var words = new List<string>();
            List<string> tokens = Tokens(string.Join(" ", args.Skip(1)));
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i] == "<" && i + 1 < tokens.Count)
                    input = tokens[++i];
                else if (tokens[i] == ">" && i + 1 < tokens.Count)
                    output = tokens[++i];
                else
                    words.Add(tokens[i]);
            }

            var start = new ProcessStartInfo(words[0], string.Join(" ", words.Skip(1).Select(w => "\"" + w + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = output != null
            };
            using (Process process = Process.Start(start))
            {
                Task copyOut = Task.FromResult(0);
                if (output != null)
                {
                    Stream file = File.Create(output);
                    copyOut = process.StandardOutput.BaseStream.CopyToAsync(file).ContinueWith(t => file.Dispose());
                }

                if (input != null)
                {
                    using (Stream file = File.OpenRead(input))
                        file.CopyTo(process.StandardInput.BaseStream);
                    process.StandardInput.Close();
                }

                process.WaitForExit();
                copyOut.Wait();
                return process.ExitCode;
            }
        }

        /// <summary>The words of a command line; quotes group a word with its spaces and are taken off, and
        /// "&lt;" and "&gt;" stand alone.</summary>
        static List<string> Tokens(string line)
        {
            var tokens = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (!quoted && (char.IsWhiteSpace(c) || c == '<' || c == '>'))
                {
                    if (any)
                        tokens.Add(word.ToString());
                    word.Clear();
                    any = false;
                    if (c != ' ' && !char.IsWhiteSpace(c))
                        tokens.Add(c.ToString());
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }

            if (any)
                tokens.Add(word.ToString());
            return tokens;
        }
    }
}
