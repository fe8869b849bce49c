/*
 * Adds a "setup-users" command to a command-line application, with add, delete, update and list
 * subcommands that manage users through IUserService. ConfigureUsersSetup only registers the
 * commands, so it must run before the application parses its arguments. Each subcommand checks the
 * username argument and whether the user exists, reads passwords from the console without echo,
 * and prints the outcome. Every handler returns 0, even on errors, and UserSetupException messages
 * are printed rather than rethrown.
 */
using System;
using Obrevik.DataServer.UserStorage;
using Microsoft.Extensions.CommandLineUtils;

namespace Obrevik.DataServer
{
    public class UsersSetupCLI
    {
        private readonly CommandLineApplication app;
        private readonly IUserService _userService;

        public UsersSetupCLI(CommandLineApplication app, IUserService userService)
        {
            this.app = app;
            _userService = userService;
        }

        public void ConfigureUsersSetup()
        {
            app.Command("setup-users", setupCommand =>
            {
                setupCommand.Description = "Manage Obrevik Data Server users.";
                setupCommand.HelpOption("-?|-h|--help");
                // Runs when "setup-users" is given without a subcommand.
                setupCommand.OnExecute(() =>
                {
                    Console.WriteLine($"Command name is required. Please enter --help to see the help.");
                    return 0;
                });

                setupCommand.Command("add", command =>
                {
                    command.Description = "Adds new user.";
                    command.HelpOption("-?|-h|--help");

                    // A single positional argument; its Value is null when omitted, which the
                    // whitespace check catches.
                    var username = command.Argument("<username>", "User name.", false);

                    command.OnExecute(() =>
                    {
                        if (String.IsNullOrWhiteSpace(username.Value))
                        {
                            Console.WriteLine($"User name is required. Please enter --help to see the help.");
                            return 0;
                        }

                        // Existence is checked before the password prompts, so a duplicate name is
                        // rejected without asking for input.
                        if (_userService.UserExists(username.Value))
                        {
                            Console.WriteLine($"User with '{username.Value}' user name already exists.");
                            return 0;
                        }

                        Console.Write($"Enter password: ");
                        var password = ReadPassword();

                        Console.Write($"Confirm password: ");
                        var confrimPassword = ReadPassword();

                        // A mismatch aborts without retrying; the exit code is still 0.
                        if (password != confrimPassword)
                        {
                            Console.WriteLine($"Passwords don't match. Please try again.");
                            return 0;
                        }

                        try
                        {
                            _userService.CreateUser(username.Value, password);
                            Console.WriteLine($"User was created.");
                        }
                        catch (UserSetupException ex)
                        {
                            Console.WriteLine(ex.Message);
                        }



                        return 0;
                    });
                }, throwOnUnexpectedArg: true);

                setupCommand.Command("delete", command =>
                {
                    command.Description = "Deletes user.";
                    command.HelpOption("-?|-h|--help");

                    var username = command.Argument("<username>", "User name.", false);

                    command.OnExecute(() =>
                    {

                        if (String.IsNullOrWhiteSpace(username.Value))
                        {
                            Console.WriteLine($"User name is required. Please enter --help to see the help.");
                            return 0;
                        }

                        if (!_userService.UserExists(username.Value))
                        {
                            Console.WriteLine($"User with '{username.Value}' user name was not found.");
                            return 0;
                        }

                        try
                        {
                            // The confirmation result is ignored; answering "no" ends silently.
                            DeleteConfirm(username.Value);
                        }
                        catch (UserSetupException ex)
                        {
                            Console.WriteLine(ex.Message);
                        }

                        return 0;

                    });
                }, throwOnUnexpectedArg: true);


                setupCommand.Command("update", command =>
                {
                    command.Description = "Updates user's password.";
                    command.HelpOption("-?|-h|--help");

                    var username = command.Argument("<username>", "User name.", false);

                    command.OnExecute(() =>
                    {
                        if (String.IsNullOrWhiteSpace(username.Value))
                        {
                            Console.WriteLine($"User name is required. Please enter --help to see the help.");
                            return 0;
                        }

                        if (!_userService.UserExists(username.Value))
                        {
                            Console.WriteLine($"User with '{username.Value}' user name was not found.");
                            return 0;
                        }

                        // The prompts sit inside the try, so a UserSetupException from
                        // UpdateUser's delete step is printed like any other.
                        try
                        {
                            Console.Write($"Enter new password: ");
                            var password = ReadPassword();

                            Console.Write($"Confirm new password: ");
                            var confrimPassword = ReadPassword();

                            if (password != confrimPassword)
                            {
                                Console.WriteLine($"Passwords don't match. Please try again.");
                                return 0;
                            }

                            _userService.UpdateUser(username.Value, password);
                            Console.WriteLine($"User was updated.");

                        }
                        catch (UserSetupException ex)
                        {
                            Console.WriteLine(ex.Message);
                        }



                        return 0;
                    });
                }, throwOnUnexpectedArg: true);


                setupCommand.Command("list", command =>
                {
                    command.Description = "Lists all users.";
                    command.HelpOption("-?|-h|--help");
                    command.OnExecute(() =>
                    {
                        var usernames = _userService.GetAllUsernames();

                        // An empty store prints "No users" instead of an empty listing.
                        if (usernames.Count == 0)
                        {
                            Console.WriteLine("No users");
                            return 0;
                        }

                        foreach (var userName in _userService.GetAllUsernames())
                        {
                            Console.WriteLine(userName);
                        }

                        return 0;


                    });
                }, throwOnUnexpectedArg: true);


            }, throwOnUnexpectedArg: true);
        }

        /// <summary>
        /// Returns true only after the user has been deleted. Any unrecognised reply asks again by
        /// recursion, adding one stack frame per retry.
        /// </summary>
        private bool DeleteConfirm(string username)
        {
            Console.Write($"Confirm deleting(yes/no): ");
            // Answers are matched case-sensitively after Unicode normalization, so "Yes" does not
            // count as confirmation. The end of input counts as no.
            var command = Console.ReadLine()?.Normalize();
            if (command == null || command == "no" || command == "n")
            {
                return false;
            }
            else if (command == "yes" || command == "y")
            {
                _userService.DeleteUser(username);
                Console.WriteLine($"User was deleted.");
                return true;
            }
            else
            {
                return DeleteConfirm(username);
            }
        }

        /// <summary>
        /// Reads keys with interception so nothing is echoed. Enter ends input; Backspace removes
        /// the last character and is ignored when the text is empty; any other key appends its
        /// KeyChar.
        /// </summary>
        public string ReadPassword()
        {
            string text = "";
            var consoleKeyInfo = Console.ReadKey(intercept: true);

            while (consoleKeyInfo.Key != ConsoleKey.Enter)
            {
                if (consoleKeyInfo.Key != ConsoleKey.Backspace)
                {
                    text += consoleKeyInfo.KeyChar.ToString();
                }
                else if (consoleKeyInfo.Key == ConsoleKey.Backspace && !String.IsNullOrEmpty(text))
                {
                    text = text.Substring(0, text.Length - 1);
                }
                consoleKeyInfo = Console.ReadKey(intercept: true);
            }

            // Moves the cursor to the next line, since the Enter key was not echoed.
            Console.WriteLine();

            return text;
        }

    }

}
