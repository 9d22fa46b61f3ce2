/*
 * Progress of one flash: the stage it is in and how far that stage has come. Both flashers report
 * the same stages in the same order, so an updater shows them alike for either board.
 */
namespace FanGuardianUpdater.Core;

/// <summary>The steps of a flash, in the order they run.</summary>
public enum FlashStage { Connecting, Erasing, Writing, Verifying, Restarting, Done }

/// <summary>How far a stage has come: Done of Total (bytes while writing, else 0 or 1 of 1).</summary>
public readonly record struct FlashProgress(FlashStage Stage, long Done, long Total);
