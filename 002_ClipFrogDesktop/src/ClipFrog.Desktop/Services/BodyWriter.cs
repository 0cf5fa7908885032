/*
 * Defines a callback that writes a D-Bus message body through a caller-supplied MessageWriter.
 */
using Tmds.DBus.Protocol;

namespace ClipFrog.Desktop.Services;

public delegate void BodyWriter(ref MessageWriter writer);
