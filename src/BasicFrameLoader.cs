/*
 * Builds frames from text log lines through a chain of loaders. BasicFrameLoader parses a header
 * and hex data. The decorators wrap another loader, cut their own marker off the line and delegate
 * the rest. They attach the direction, or a running time, to the result. TimeLoaderDecorator keeps
 * its total across calls, so each result depends on the lines read before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
	public class BasicFrameLoader : IFrameLoader
	{
		private string[] headerAndDataDividers;
		private string[] dataDividers;
		private char longHeaderSign;
		
		public BasicFrameLoader(string[] headerAndDataDividers, string[] dataDividers, char longHeaderSign)
		{
			this.headerAndDataDividers = headerAndDataDividers;
			this.dataDividers = dataDividers;
			this.longHeaderSign = longHeaderSign;
		}

		public FrameLLC CreateFrame(string line)
		{
			// Example: with divider ":" and data divider " ", "1A: 01 02" splits into "1A" and "
			// 01 02", and the data becomes "0102".
			string[] headerAndDataSplitted = line.Split(headerAndDataDividers, StringSplitOptions.RemoveEmptyEntries);
			if (headerAndDataSplitted.Any())
			{
				byte[] headerBytes = headerAndDataSplitted[0].StringToByteArrayHeader(longHeaderSign);
				if (headerAndDataSplitted.Length >= 2)
				{
					// The pieces after the first are joined, so extra dividers inside the data
					// vanish.
					string data = string.Join(string.Empty, headerAndDataSplitted, 1, headerAndDataSplitted.Length - 1);
					foreach (var item in dataDividers)
					{
						data = data.Replace(item, string.Empty);
					}
					return new FrameCanData(data.StringToByteArray(), headerBytes);
				}
				else
				{
					return new FrameCanData(new byte[] { }, headerBytes);
				}
			}
			// A line made only of dividers gives null.
			return null;
		}
	}

    public abstract class FrameLoaderDecorator : IFrameLoader
    {
        protected IFrameLoader frameLoader;
        protected string additionalPropertyName;

        public abstract FrameLLC CreateFrame(string line);

        public FrameLoaderDecorator(IFrameLoader frameLoader, string propertyName)
        {
            this.frameLoader = frameLoader;
            additionalPropertyName = propertyName;
        }
    }

    public class SourceFrameLoader : FrameLoaderDecorator
    {
        private char inSign;
        private char outSign;

        public SourceFrameLoader(IFrameLoader frameLoader, string sourceProperty, char inSign, char outSign)
            : base(frameLoader, sourceProperty)
        {
            this.inSign = inSign;
            this.outSign = outSign;
        }

        public override FrameLLC CreateFrame(string line)
        {
            char foundSign = '\0';
            if (line.Contains(inSign))
            {
                foundSign = inSign;
            }
            // The out sign is checked last, so it wins when both signs appear.
            if (line.Contains(outSign))
            {
                foundSign = outSign;
            }

            if (foundSign != '\0')
            {
                // Drops everything up to and including the first occurrence of the found sign.
                string preprocessedLine = new string(line.SkipWhile(x => x != foundSign).ToArray()).Substring(1);
                FrameLLC result = frameLoader.CreateFrame(preprocessedLine);
                if (result is FrameCanData)
                {
                    (result as FrameCanData).FrameSource = foundSign == inSign ? FrameSources.In : FrameSources.Out;
                    return result;
                }
            }
            // When no sign is found, or the rest is not a FrameCanData, the whole line is parsed
            // with no source set.
            return frameLoader.CreateFrame(line);
        }
    }

    public class TimeLoaderDecorator : FrameLoaderDecorator
    {
        private char sign;
        private TimeSpan timeSpan;
        
        public TimeLoaderDecorator(IFrameLoader frameLoader, string timeProperty, char sign)
            : base(frameLoader, timeProperty)
        {
            this.sign = sign;
            timeSpan = new TimeSpan(0);
        }

        public override FrameLLC CreateFrame(string line)
        {
            // The text before the first sign is the time; without a sign the whole line is taken
            // as time and the inner loader gets an empty string.
            string strTime = new String(line.TakeWhile(x => x != sign).ToArray());
            
            float time;
            FrameLLC frameLLC = frameLoader.CreateFrame(line.Substring(strTime.Length + 1 <= line.Length ? strTime.Length + 1 : strTime.Length));
            if (System.Single.TryParse(strTime.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out time))
            {
                if (time < 0)
                {
                    time = -time;
                }
                // Each value is added as milliseconds (10000 ticks each), so log times are deltas;
                // for example, 0.5 then 1.5 give 0.5 ms and 2 ms.
                timeSpan = timeSpan.Add(new TimeSpan((long)(time * TimeSpan.TicksPerMillisecond)));
                if (frameLLC is FrameCanDataDecorator)
                {
                    (frameLLC as FrameCanDataDecorator).AdditionalProperties.TryAdd(additionalPropertyName, timeSpan);
                    return frameLLC;
                }
                else if (frameLLC is FrameCanData)
                {
                    // A plain data frame is wrapped in a decorator so the time can be attached for
                    // TimeFramesCounter.
                    FrameCanDataDecorator result = new FrameCanDataDecorator(frameLLC as FrameCanData);
                    result.AdditionalProperties.TryAdd(additionalPropertyName, timeSpan);
                    return result;
                }
            }
            // When the time fails to parse, the total stays unchanged and the inner result is
            // returned as is.
            return frameLLC;
        }
    }
}
