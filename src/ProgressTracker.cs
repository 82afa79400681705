/*
 * Counts the lines received in the current block and reports that count as a percentage of a fixed
 * per-block maximum through optional callbacks.
 */
using System;

namespace find_data.Util
{
    public class ProgressTracker
    {
        public int CurrentBlock { get; private set; } = -1;
        public int LinesInCurrentBlock { get; private set; } = 0;
        public const int MaxPerBlock = 4613;

        public Action<int> OnBlockStart;
        public Action<int> OnProgressUpdate;

        public void StartNewBlock(int blockNum)
        {
            CurrentBlock = blockNum;
            LinesInCurrentBlock = 0;
            OnBlockStart?.Invoke(blockNum);
        }

        public void Increment()
        {
            LinesInCurrentBlock++;
            // The result is capped at 100. For example, 2307 lines give 2307/4613 × 100 = 50.01,
            // which truncates to 50.
            int percent = Math.Min((int)((LinesInCurrentBlock / (double)MaxPerBlock) * 100), 100);
            OnProgressUpdate?.Invoke(percent);
        }

    }
}
