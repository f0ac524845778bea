/*
 * Declares records that group a directory with its account names, and an executable path with the
 * sources registered for it.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;

namespace RoKMailArchive;

public sealed record Source(string Directory, string[] Accounts);
public sealed record Registration(string Executable, Source[] Sources);
