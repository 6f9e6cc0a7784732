/*
 * One step of an interactive session: a step number, 0 until set, and a Duration that may be null.
 */
namespace Obrotro.Monitor.Repository
{
    public class InteractiveSesssionItem
    {
        public InteractiveSesssionItem()
        {
            this.InteractiveSessionStep = 0;
        }

        public int InteractiveSessionStep { get; set; }

        public double? Duration { get; set; }

    }
}
