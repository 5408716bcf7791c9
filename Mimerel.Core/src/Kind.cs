/*
 * Classifies catalog entries. Channel is only an alias that shares Live's value, zero.
 */
namespace Mimerel.Core;
public enum Kind { Live = 0, Movie = 1, Series = 2, Episode = 3, Channel = Live }
