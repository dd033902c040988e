/*
 * Runs the tool once: it parses and validates the command line, applies defaults, sends the chosen
 * action to CertificateManager or to one of the probes and validators, prints the outcome and
 * returns its exit code. Success text goes to standard output and failure text to standard error,
 * except ADCS warnings, which go to standard output. Any exception escaping an action is printed
 * and turned into UnknownError.
 */
namespace RentaRel.SSLCertificate.Tool
{
    class Program
    {
        /// <summary>
        /// Scripts read the outcome from the return value, which is always an ExitCodes value cast
        /// to int. The catch-all returns UnknownError.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                ConsoleErrorWriterDecorator.SetToConsole();
                var commandLine = new CommandLineArguments(args);

                // Parse and Validate print their own messages, so these returns write nothing
                // more.
                if (!commandLine.Parse())
                    return (int)ExitCodes.InvalidArguments;

                if (!commandLine.Validate())
                    return (int)ExitCodes.InvalidArguments;

                commandLine.SetDefaults();


                var action = commandLine.Action;
                var subjectName = commandLine.SubjectName;
                var thumbprint = commandLine.Thumbprint;
                var store = commandLine.Store;
                var storeLocation = commandLine.StoreLocation;
                var friendlyName = commandLine.FriendlyName;
                var pfxFilePath = commandLine.PfxFilePath;
                // Read straight from the environment and may be null. The PFX check and the
                // self-signed probe receive it unchanged, and VerifyPfxPrivateKeyPassword treats
                // null or blank as no password.
                var password = Environment.GetEnvironmentVariable("SIGNOTAUR_CERT_PWD");


                var manager = new CertificateManager();
                switch (action)
                {
                    // A non-blank PFX path selects the password check; otherwise the certificate
                    // is looked up in the store by thumbprint or subject.
                    case CertificateAction.Verify:
                        (var verifyCode, var verifyMessage) = !string.IsNullOrWhiteSpace(pfxFilePath)
                            ? manager.VerifyPfxPrivateKeyPassword(pfxFilePath, password)
                            : manager.VerifyCertificate(thumbprint, subjectName, store, storeLocation);

                        if (verifyCode == ExitCodes.Success)
                            Console.WriteLine(verifyMessage);
                        else
                            Console.Error.WriteLine(verifyMessage);

                        return (int)verifyCode;

                    case CertificateAction.GetFriendlyName:
                        (var fnCode, var fnMessage) = manager.GetCertificateFriendlyName(thumbprint, store, storeLocation);
                        // On success the friendly name is printed even when it is empty.
                        if (fnCode == ExitCodes.Success)
                            Console.WriteLine(fnMessage);
                        else
                            Console.Error.WriteLine(fnMessage);
                        return (int)fnCode;
                    case CertificateAction.TrySelfSigned:
                        var probe = SelfSignedProbe.Probe(subjectName, friendlyName, password);
                        if (probe.IsSuccess)
                            Console.WriteLine(probe.Value);
                        else
                            Console.Error.WriteLine(probe.ErrorMessage);
                        return (int)probe.GetExitCode();
                    case CertificateAction.ValidateSubject:
                        var subjectCheck = SubjectValidator.Validate(subjectName);
                        if (subjectCheck.IsSuccess)
                            Console.WriteLine(subjectCheck.Value);
                        else
                            Console.Error.WriteLine(subjectCheck.ErrorMessage);
                        return (int)subjectCheck.GetExitCode();
                    case CertificateAction.ValidateAdcs:
                        // Blocks on the async probe; GetAwaiter().GetResult() rethrows the
                        // original exception, which the outer catch turns into UnknownError.
                        var adcsCheck = AdcsConnectionProbe.ValidateAsync(
                            commandLine.AdcsTransport,
                            commandLine.AdcsEndpoint,
                            commandLine.AdcsCaConfig,
                            commandLine.AdcsTemplate,
                            useIntegratedAuth: commandLine.UseIntegratedAuth,
                            username: commandLine.Username,
                            password: commandLine.AdcsPassword,
                            allowUntrustedCertificates: commandLine.AdcsAllowUntrustedCertificates,
                            cancellationToken: CancellationToken.None).GetAwaiter().GetResult();
                        // Checked first because a warning result is an error result carrying the
                        // probe's message, which is printed on standard output.
                        if (adcsCheck.IsWarning())
                            Console.WriteLine(adcsCheck.ErrorMessage);
                        else if (adcsCheck.IsSuccess)
                            Console.WriteLine(adcsCheck.Value);
                        else
                            Console.Error.WriteLine(adcsCheck.ErrorMessage);
                        return (int)adcsCheck.GetExitCode();
                    case CertificateAction.ValidateWebSans:
                        var sansCheck = WebSansValidator.Validate(commandLine.Sans);
                        if (sansCheck.IsSuccess)
                            Console.WriteLine(sansCheck.Value);
                        else
                            Console.Error.WriteLine(sansCheck.ErrorMessage);
                        return (int)sansCheck.GetExitCode();
                    // Validate rejects NotSet, so this is reached only for an action value with no
                    // case above.
                    default:
                        Console.Error.WriteLine($"Invalid action {commandLine.Action}");
                        return (int)ExitCodes.InvalidArguments;
                }


            }
            catch (Exception ex)
            {
                // Only the exception message is written, not the stack trace.
                Console.Error.WriteLine(ex.Message);
                return (int)ExitCodes.UnknownError;
            }
        }
    }
}
