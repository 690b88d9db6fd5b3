/*
 * Declares two enums and a string lookup delegate that takes three strings.
 */
namespace RepoRPG_RU
{
    enum ProbeKind { Prefix, Suffix, Inside }

    delegate string JsonLookup(string path, string property, string value);

    enum Use { Unknown, Display, Keep, Id }
}
