/*
 * Defines the immutable record for playlist items: live channels, movies, episodes and series.
 */
namespace Mimerel.Core;
public sealed record Entry(string Id,string Title,string Group,string Url,Kind Kind=Kind.Live,string Logo="",string EpgId="",string Source="",string SeriesId="",int Season=1,int Episode=0,string Plot="",string Provider="");
