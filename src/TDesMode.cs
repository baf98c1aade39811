/*
 * Selects whether TriDesOperation encrypts or decrypts; RegCode passes dmDecry.
 */
using System.Security.Cryptography;

namespace CardReader
{
    enum TDesMode { dmEncry = 0, dmDecry = 1 }
}
