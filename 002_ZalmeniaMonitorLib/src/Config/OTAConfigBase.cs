/*
 * Defines regular expressions, built once per instance, for a line-based text format. Lines start
 * with S and hold dash-separated hex bytes or bracketed names, each with an optional a or n
 * suffix. They end in P and may be followed by <name = operand & operand> assignments or form
 * While blocks. All patterns are case-insensitive except the parentheses matcher. The small token
 * patterns are repeated inline inside the long line patterns, so changing a token rule means
 * copying the change into every larger pattern that embeds it.
 */
using System.Text.RegularExpressions;

namespace Zalmenia.Monitor.Lib.Config;

abstract class OTAConfigBase
{
    /// <summary>
    /// Matches a possibly empty run of whitespace other than CR and LF. The same fragment is
    /// embedded everywhere to allow spacing without crossing a line break.
    /// </summary>
    internal readonly Regex regexSpaceWithoutReturn = new(@"(((?!(\r|\n))\s)*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// An optional 0x prefix, then exactly two hex digits. With no anchors it also matches inside
    /// longer hex runs.
    /// </summary>
    internal readonly Regex regexHexByte = new(@"((0x){0,1}[\dA-F]{2})", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CACKType = new(@"((a|n){0,1})", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CByte = new(@"(((0x){0,1}[\dA-F]{2})((a|n){0,1}))", RegexOptions.IgnoreCase);
    /// <summary>
    /// The byte group keeps only the two digits, e.g. 0x3Fn gives 3F.
    /// </summary>
    internal readonly Regex regexCatchI2CByte = new(@"((0x){0,1}(?<byte>[\dA-F]{2})((a|n){0,1}))", RegexOptions.IgnoreCase);
    /// <summary>
    /// A bracketed name with inner spacing allowed. Its first character is a word character but not
    /// a digit, e.g. [ Reg1 ]a.
    /// </summary>
    internal readonly Regex regexI2CVariable = new(@"(\[(((?!(\r|\n))\s)*)(((?!\d)\w)\w*)(((?!(\r|\n))\s)*)\]((a|n){0,1}))", RegexOptions.IgnoreCase);
    internal readonly Regex regexCatchI2CVariable = new(@"(\[(((?!(\r|\n))\s)*)(?<variable>((?!\d)\w)\w*)(((?!(\r|\n))\s)*)\]((a|n){0,1}))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CCommand = new(@"(((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)", RegexOptions.IgnoreCase);
    /// <summary>
    /// One or more byte-or-name elements, each closed by a dash, e.g. 10a- [X]n- 0x20-.
    /// </summary>
    internal readonly Regex regexI2CCommandChain = new(@"(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)", RegexOptions.IgnoreCase);
    internal readonly Regex regexVariable = new(@"(((?!\d)\w)\w*)", RegexOptions.IgnoreCase);
    internal readonly Regex regexCatchVariable = new(@"(?<variable>((?!\d)\w)\w*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// One or more operand-operator pairs, then a final operand. A lone operand has no operator and
    /// does not match, so A &amp; 0x0F | B matches but 0x0F alone does not.
    /// </summary>
    internal readonly Regex regexI2CCalculate = new(@"((((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))(((?!(\r|\n))\s)*)(&|\|)(((?!(\r|\n))\s)*))+(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CAssignment = new(@"((((?!\d)\w)\w*)(((?!(\r|\n))\s)*)=(((?!(\r|\n))\s)*)(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))(((?!(\r|\n))\s)*)(&|\|)(((?!(\r|\n))\s)*))+(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))))", RegexOptions.IgnoreCase);
    /// <summary>
    /// For X = A &amp; 0F, the assignment group is X and the calculate group is A &amp; 0F.
    /// </summary>
    internal readonly Regex regexI2CCatchAssignment = new(@"((?<assignment>((?!\d)\w)\w*)(((?!(\r|\n))\s)*)=(((?!(\r|\n))\s)*)(?<calculate>(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))(((?!(\r|\n))\s)*)(&|\|)(((?!(\r|\n))\s)*))+(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2})))))", RegexOptions.IgnoreCase);
    /// <summary>
    /// These four patterns each match one literal byte value with the optional 0x prefix and the a
    /// or n suffix.
    /// </summary>
    internal readonly Regex regexMTKReadHeadByte = new(@"(((0x){0,1}B3)((a|n){0,1}))", RegexOptions.IgnoreCase);
    internal readonly Regex regexMTKWriteHeadByte = new(@"(((0x){0,1}B2)((a|n){0,1}))", RegexOptions.IgnoreCase);
    internal readonly Regex regexRTKReadHeadByte = new(@"(((0x){0,1}95)((a|n){0,1}))", RegexOptions.IgnoreCase);
    internal readonly Regex regexRTKWriteHeadByte = new(@"(((0x){0,1}94)((a|n){0,1}))", RegexOptions.IgnoreCase);
    /// <summary>
    /// Without RegexOptions.Multiline, ^ means only the start of the text. The CR/LF lookbehind
    /// extends the line-start test to every line.
    /// </summary>
    internal readonly Regex regexSpaceLineHead = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// A loose line check: the text between S and the final dash is not validated, only the S,
    /// dash, P and &lt;...&gt; shape.
    /// </summary>
    internal readonly Regex regexI2CCommands = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)S(((?!(\r|\n))\s)*)-[^\r\n]+(S(((?!(\r|\n))\s)*)-[^\r\n]+){0,1}-(((?!(\r|\n))\s)*)P((((?!(\r|\n))\s)*)<[^\r\n<>]+>)*", RegexOptions.IgnoreCase);
    /// <summary>
    /// The second S and the closing P must follow the previous dash directly, because the chain
    /// leaves no room for spacing there, e.g. S-B3a-S-[V]n-P.
    /// </summary>
    internal readonly Regex regexI2CRead = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)S(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)(S(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+))P", RegexOptions.IgnoreCase);
    /// <summary>
    /// assignments is a repeated group, so its Value is only the last &lt;...&gt; group. Earlier
    /// groups are found in its Captures collection.
    /// </summary>
    internal readonly Regex regexI2CWrite = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)(?<command>S(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)P)(?<assignments>(((?!(\r|\n))\s)*)<(((?!(\r|\n))\s)*)((((?!\d)\w)\w*)(((?!(\r|\n))\s)*)=(((?!(\r|\n))\s)*)(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))(((?!(\r|\n))\s)*)(&|\|)(((?!(\r|\n))\s)*))+(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))))(((?!(\r|\n))\s)*)>)*", RegexOptions.IgnoreCase);
    internal readonly Regex regexMTKRead = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)(?<command>S(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)(((0x){0,1}B3)((a|n){0,1}))(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)S(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)P)", RegexOptions.IgnoreCase);
    internal readonly Regex regexMTKWriteCommand = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)(?<command>S(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)(((0x){0,1}B2)((a|n){0,1}))(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)P)(((?!(\r|\n))\s)*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Exactly one byte follows the 94 head byte, and the second S segment must begin with 95
    /// before its free chain.
    /// </summary>
    internal readonly Regex regexRTKRead = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)(?<command>S(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)(((0x){0,1}94)((a|n){0,1}))(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)(((0x){0,1}[\dA-F]{2})((a|n){0,1}))(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)S(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)(((0x){0,1}95)((a|n){0,1}))(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)P)", RegexOptions.IgnoreCase);
    internal readonly Regex regexRTKWriteCommand = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)(?<command>S(((?!(\r|\n))\s)*)-(((?!(\r|\n))\s)*)(((0x){0,1}94)((a|n){0,1}))(((?!(\r|\n))\s)*)-(((((?!(\r|\n))\s)*)((((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)((?!\d)\w)\w*(((?!(\r|\n))\s)*)\]((a|n){0,1})))(((?!(\r|\n))\s)*)-)+)P)(((?!(\r|\n))\s)*)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a token without its dash, so calling Matches over a chain yields its tokens in
    /// order.
    /// </summary>
    internal readonly Regex regexI2CBytes = new(@"(((0x){0,1}[\dA-F]{2})((a|n){0,1}))|(\[(((?!(\r|\n))\s)*)(((?!\d)\w)\w*)(((?!(\r|\n))\s)*)\]((a|n){0,1}))", RegexOptions.IgnoreCase);
    /// <summary>
    /// The calculation needs at least one operator, so &lt;X = 0F&gt; does not match.
    /// </summary>
    internal readonly Regex regexI2CAssignments = new(@"<(((?!(\r|\n))\s)*)((?<assignment>((?!\d)\w)\w*)(((?!(\r|\n))\s)*)=(((?!(\r|\n))\s)*)(?<calculate>(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2}))(((?!(\r|\n))\s)*)(&|\|)(((?!(\r|\n))\s)*))+(((((?!\d)\w)\w*)|((0x){0,1}[\dA-F]{2})))))(((?!(\r|\n))\s)*)>", RegexOptions.IgnoreCase);
    /// <summary>
    /// These four split a calculation into operand-operator pairs. The final operand has no
    /// operator and falls to the plain byte or variable pattern.
    /// </summary>
    internal readonly Regex regexI2CCalculateByteAnd = new(@"(((0x){0,1}(?<byte>[\dA-F]{2}))(((?!(\r|\n))\s)*)(&)(((?!(\r|\n))\s)*))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CCalculateByteOr = new(@"(((0x){0,1}(?<byte>[\dA-F]{2}))(((?!(\r|\n))\s)*)(\|)(((?!(\r|\n))\s)*))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CCalculateByte = new(@"((0x){0,1}(?<byte>[\dA-F]{2}))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CCalculateVariableAnd = new(@"((?<variable>(((?!\d)\w)\w*))(((?!(\r|\n))\s)*)(&)(((?!(\r|\n))\s)*))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CCalculateVariableOr = new(@"((?<variable>(((?!\d)\w)\w*))(((?!(\r|\n))\s)*)(\|)(((?!(\r|\n))\s)*))", RegexOptions.IgnoreCase);
    internal readonly Regex regexI2CCalculateVariable = new(@"(?<variable>(((?!\d)\w)\w*))", RegexOptions.IgnoreCase);
    /// <summary>
    /// Balancing groups: each ( pushes parenthesesPair and each ) pops it. The conditional fails if
    /// any push remains, so (a(b)c) matches whole, while (a(b c) cannot match from its first
    /// parenthesis.
    /// </summary>
    internal readonly Regex regexParenthesesPair = new(@"(\([^()]*(((?'parenthesesPair'\()[^()]*)+((?'-parenthesesPair'\))[^()]*)+)*(?(parenthesesPair)(?!))\))");
    /// <summary>
    /// The condition must stay on one line, but \s* and the brace block may span lines. Braces use
    /// their own stack, parenthesesPair2.
    /// </summary>
    internal readonly Regex regexWhileBody = new(@"(?<=\r|\n|^)(((?!(\r|\n))\s)*)While(((?!(\r|\n))\s)*)(\([^()\r\n]*(((?'parenthesesPair'\()[^()\r\n]*)+((?'-parenthesesPair'\))[^()\r\n]*)+)*(?(parenthesesPair)(?!))\))\s*({[^{}]*(((?'parenthesesPair2'{)[^{}]*)+((?'-parenthesesPair2'})[^{}]*)+)*(?(parenthesesPair2)(?!))})", RegexOptions.IgnoreCase);
}
