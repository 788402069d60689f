/*
 * Shared constant tokens: short names and marks used in frame decoration and filter text, format
 * and direction characters, variable bracket marks, XML node and file names, and numeric
 * identifiers and limits.
 */
namespace Calmelia.CanSnifferModel
{
    public static class ConstValues
    {
        public const string TimeDecoratingProperty = "T";
        public const string DifferenceTimeDecoratingProperty = "DT";
        public const string DifferenceTimeFromSameHeaderProperty = "DTSH";
        public const string MaxDifferenceTimeFromSameHeaderProperty = "MaxDTSH";
        public const string MinDifferenceTimeFromSameHeaderProperty = "MinDTSH";
        public const string IDDecoratingProperty = "ID";
        public const string SourceDecoratingProperty = "S";
        public const string FrameWithTheSameHeaderNumber = "FN";
        /// <summary>
        /// Both mask strings are single characters. When a filter factory is given them as its
        /// chain and digit masks, "?" becomes any run of word characters and "%" becomes exactly
        /// one.
        /// </summary>
        public const string ChainOfDigitMasks = "?";
        public const string DigitMask = "%";

        public const char LongHeaderFormat = 'l';
        public const char BinaryFormat = 'b';

        public const char InSourceSign = '>';
        public const char OutSourceSign = '<';

        public const string LeftVariableBracket = "[";
        public const string RightVariableBracket = "]";
        public const char VariableSpecifierSign = ':';



        public const string ConfigFile = "config";
        public const string ParametersNode = "Parameters";
        public const string MainParameterGroupName = "Parameter Group";
        public const string CommunicationXMLNode = "CommunicationSettings";
        public const string SendersMainNode = "LoopRunner";
        public const string RespondersMainNode = "Responders";
        public const string DashboardMainNode = "dashboard";

        /// <summary>
        /// Both are written in hexadecimal and typed as ushort, so each fits in 16 bits.
        /// </summary>
        public const ushort FDU_VID = 0x0483;
        public const ushort FDU_PID = 0xDF11;

        public const int FramesPerPage = 100000;
        /// <summary>
        /// This is static readonly rather than const, so it is read at run time and not copied into
        /// the compiled code of other assemblies that use it.
        /// </summary>
        public static readonly byte MaxValidSenders = 16;
    }
}
