namespace TelriRio.Agent;

// One encoded picture.
//
// Key means the picture was encoded with no reference to anything before it, which is
// the only point at which a viewer can join a session that has already been running.
public sealed record EncodedFrame(byte[] Data, bool Key, long TimeHns, double EncodeMs);
