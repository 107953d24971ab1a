/*
 * Holds the latest SensorLink; Volatile reads and writes swap the whole reference so other threads
 * see it without locking.
 */
using WiFiStudio.Core;

namespace WiFiStudio.App;

internal sealed class CachingLinkSource : ISensorLinkSource
{
    private SensorLink current = new(false, null, null, null, null, null, null, null, null, null, false);

    public SensorLink Read() => Volatile.Read(ref current);

    public void Publish(SensorLink link) => Volatile.Write(ref current, link);
}
