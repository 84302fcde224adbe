/*
 * Holds a document's title, subtitle, author, client, version, status and optional date; the
 * string fields default to null.
 */
using System;

namespace BelbeTo.Core.Models;

public class DocumentMetadata
{
    public string Title { get; set; }

    public string Subtitle { get; set; }

    public string Author { get; set; }

    public string Client { get; set; }

    public string Version { get; set; }

    public string Status { get; set; }

    public DateTime? Date { get; set; }
}
