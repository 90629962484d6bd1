/*
 * Scrubs diagnostic log lines of credentials and Discord webhook URLs before export, and limits
 * how many bytes can be read from a log stream. The redactor carries state from one line to the
 * next, so each log's lines should go through one instance in order. Each line is first tested
 * against the rules that drop the whole line. Known secret values are then masked, and webhook
 * URLs are replaced last.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.IO.Compression;using System.Linq;using System.Reflection;using System.Runtime.CompilerServices;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;using System.Text;using System.Text.RegularExpressions;using System.Windows.Forms;
namespace CalviTec
{
    public sealed class DiagnosticRedactor
    {
        /// <summary>
        /// Secrets are kept longest first so a value containing a shorter one is masked whole. With
        /// abc123 and abc, abc123 is replaced before abc could mask only its start and leave 123
        /// visible.
        /// </summary>
        private readonly string[] secrets;private bool nextArgument;
        public DiagnosticRedactor(IEnumerable<string> values){secrets=values.Where(s=>!string.IsNullOrEmpty(s)).Distinct().OrderByDescending(s=>s.Length).ToArray();}
        public string Clean(string line)
        {
            // Unescaping JSON-style slashes first lets the webhook pattern and the secret matches
            // see plain URLs.
            line=line.Replace("\\/","/");
            // After a password-flag line, the next argv-style record is dropped too. The flag
            // stays set until such a line arrives.
            if(nextArgument&&Regex.IsMatch(line,@"(?i)\barg(?:v)?\[\d+\]")){nextArgument=false;return "[credential argument omitted]";}
            if(Regex.IsMatch(line,@"(?i)command[_ -]?line|\b(?:password|passwd|pwd|pass|DiscordWebhook(?:Encrypted)?|UsernameEncrypted|PasswordEncrypted|access_token|refresh_token)\s*[:=]"))return "[sensitive diagnostic line omitted]";
            // Matches -p or -password as a standalone flag, such as -p:secret or "-password", but
            // not -port. The p must be followed by a colon, equals sign, whitespace, quote,
            // backslash or end of line.
            if(Regex.IsMatch(line,@"(?i)(?:^|[\s""\\])-(?:p|password)(?::|=|\s|[""\\]|$)")){nextArgument=true;return "[password argument line omitted]";}
            // Lines holding -u: are exempt and fall through to value masking.
            if(Regex.IsMatch(line,@"(?i)\barg(?:ument|v)?s?\s*\[\d+\]")&&!Regex.IsMatch(line,@"(?i)-u:"))return "[legacy argument record omitted]";
            // Each secret is also masked in its JSON-escaped form, so a"b is also caught as a\"b.
            foreach(string secret in secrets){line=line.Replace(secret,"********");string escaped=secret.Replace("\\","\\\\").Replace("\"","\\\"");line=line.Replace(escaped,"********");}
            // Slashes in the URL may be backslash-escaped. The 200 ms timeout makes an overlong
            // match throw RegexMatchTimeoutException to the caller.
            return Regex.Replace(line,@"(?i)https?:(?:\\*/){2}(?:(?:canary|ptb)\.)?discord(?:app)?\.com(?:\\*/)+api(?:/(?:v\d+))?/(?:webhooks|webhooks\\)/[^\s""<>]+","[webhook hidden]",RegexOptions.None,TimeSpan.FromMilliseconds(200));
        }
    }
    /// <summary>
    /// Each Read asks for at most the bytes left, so after count bytes it returns 0 and readers see
    /// end of stream. With count 10 and 8-byte reads, the calls return 8, 2, then 0. This wrapper
    /// does not close the source.
    /// </summary>
    internal sealed class BoundedLogStream : Stream{private readonly Stream source;private long remaining;public BoundedLogStream(Stream stream,long count){source=stream;remaining=count;}public override int Read(byte[] buffer,int offset,int count){int read=source.Read(buffer,offset,(int)Math.Min(count,remaining));remaining-=read;return read;}public override bool CanRead{get{return true;}}public override bool CanSeek{get{return false;}}public override bool CanWrite{get{return false;}}public override long Length{get{throw new NotSupportedException();}}public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}public override void Flush(){}public override long Seek(long x,SeekOrigin y){throw new NotSupportedException();}public override void SetLength(long x){throw new NotSupportedException();}public override void Write(byte[] x,int y,int z){throw new NotSupportedException();}}
    public sealed class ExportResult{public int Files;public int Skipped;public long Bytes;public string Path;}
}
