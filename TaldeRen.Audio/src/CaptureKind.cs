/*
 * What AudioCaptureService opens: a recording endpoint, or the loopback of a render endpoint.
 */
namespace TaldeRen.Audio;

public enum CaptureKind { Microphone, SystemOutput }
