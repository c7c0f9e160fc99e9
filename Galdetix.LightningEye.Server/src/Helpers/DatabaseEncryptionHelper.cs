/*
 * Declares a class with no fields or methods, so it carries no state or behavior.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Galdetix.LightningEye.Server.Helpers;

public class DatabaseEncryptionHelper
{
}
