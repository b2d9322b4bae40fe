/*
 * Names the stages of a patch run, from checking to completion.
 */
namespace LanvaRel.Patching;

public enum PatchStage { Checking, Preparing, Downloading, Applying, Completed }
