/*
 * The library's example: loads a frame log, decorates its frames with the time gap to the frame
 * before, saves them with that gap and their direction, and prints how many frames it wrote.
 * Usage: FrameLogExample <frame log> <output file>
 */
using System;
using System.Collections.Generic;
using Calmelia.CanSnifferModel;

namespace FrameLogExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: FrameLogExample <frame log> <output file>");
                return 2;
            }

            var loader = new FramesFileLoader(new TimeLoaderDecorator(new SourceFrameLoader(
                    new BasicFrameLoader(new[] { "\t", " " }, new[] { "\t", " " }, ConstValues.LongHeaderFormat),
                    ConstValues.SourceDecoratingProperty, ConstValues.InSourceSign, ConstValues.OutSourceSign),
                ConstValues.TimeDecoratingProperty, ':'), ConstValues.FramesPerPage);
            var decorating = new FrameCanDataDecoratingManagement();
            decorating.AddDecoratingModules(new DifferenceTimeDecoratingModule(ConstValues.TimeDecoratingProperty, ConstValues.DifferenceTimeDecoratingProperty));
            var frames = new List<FrameLLC>();
            loader.FramesReceived += decorating.GetFrames;
            decorating.FramesReceived += (sender, e) => frames.AddRange(e.Frames);
            loader.Load(args[0]);

            var saver = new FrameLLCSaver(new FrameLLCWithTimeParser(
                new FrameStringParserSourceDecorator(new StandardFrameLLCStringParser(), ConstValues.InSourceSign.ToString(), ConstValues.OutSourceSign.ToString()),
                ConstValues.DifferenceTimeDecoratingProperty));
            if (!saver.Save(args[1], frames))
            {
                Console.Error.WriteLine("Could not write " + args[1]);
                return 1;
            }

            Console.WriteLine("Wrote " + frames.Count + " frames to " + args[1]);
            return 0;
        }
    }
}
