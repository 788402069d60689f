/*
 * Compares the script configurations reported by the device with the scripts held locally and
 * makes them agree. Each reported list is matched to a local script by script number and validated
 * against it. Scripts running on the device with no local counterpart are switched off. Local
 * scripts the device did not report are sent again. snifferScriptables is enumerated once per
 * reported list and once more at the end.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
    public class SnifferScriptConsistencyValidator
    {
        IFrameLLCSender frameLLCSender;

        public SnifferScriptConsistencyValidator(IFrameLLCSender frameLLCSender)
        {
            this.frameLLCSender = frameLLCSender;
        }

        public void Validate(List<List<FrameLLC>> listOfFrames, IEnumerable<ISnifferSciptableWithValidation> snifferScriptables)
        {
            var validatedScripts = new List<ISnifferSciptableWithValidation>();

            foreach (var frames in listOfFrames)
            {
                // A list that is null, empty, or does not start with a FrameScriptConfiguration is
                // skipped. It then counts as unreported, so any local script it would have matched
                // is resent by the final loop.
                if (frames != null && frames.Count >= 1)
                {
                    var scriptConfiguration = frames[0] as FrameScriptConfiguration;
                    if (scriptConfiguration != null)
                    {
                        // When several local scripts share a number, only the first one is
                        // validated and resent.
                        ISnifferSciptableWithValidation snifferScriptable = snifferScriptables.FirstOrDefault(s => s.ScriptNumber == scriptConfiguration.ScriptNumber);
                        if (snifferScriptable != null)
                        {
                            validatedScripts.Add(snifferScriptable);

                            bool validateResult = snifferScriptable.Validate(frames);

                            if (!validateResult)
                            {
                                snifferScriptable.SendConfigurationFrame();
                            }
                        }
                        else
                        {
                            if (scriptConfiguration.ScriptStart)
                            {
                                // The device is running a script that has no local counterpart, so
                                // it is overwritten with an empty configuration whose two flags
                                // are false. This is the same frame Reset sends.
                                frameLLCSender.Send(new FrameScriptConfiguration(new byte[0],
                                    scriptConfiguration.CommandType,
                                    scriptConfiguration.ScriptNumber,
                                    false, false));
                            }
                        }
                    }
                }
            }

            // Membership uses the default Equals of the scriptables. Scripts matched above are
            // excluded even when their validation failed, because they were already resent there.
            foreach (ISnifferSciptableWithValidation snifferScriptedSending in snifferScriptables.Where(x => !validatedScripts.Contains(x)))
            {
                snifferScriptedSending.SendConfigurationFrame();
            }
        }
 
    }
}
