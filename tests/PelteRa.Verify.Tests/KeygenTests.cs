/*
 * Drives peltera-verify's ssh-keygen-style `-Y sign`, `find-principals` and `verify` commands
 * through GovernedProject.Run, checking them against the allowed_signers file that
 * ProjectTrustService writes from the project's trust records. Signing uses
 * SshKeygenCompat.KeyOverride, which is static; each test sets it just for the sign call and
 * clears it in a finally block.
 */
using PelteRa.Services.Governance;

namespace PelteRa.Verify.Tests;

public class KeygenTests
{
    /// <summary>
    /// git's gpg.ssh.program calls, as git makes them: a commit buffer signed with the enrolled key is found in the
    /// project's allowed_signers and verifies; one signed with another key matches no principal and does not verify.
    /// </summary>
    [Fact]
    public void CommitSignedWithEnrolledKey_VerifiesAgainstAllowedSigners_OtherKeyDoesNot()
    {
        using var project = new GovernedProject();
        // The trust records already hold the owner's key from project setup, so the file lists the
        // owner's email as a principal.
        new ProjectTrustService().WriteAllowedSigners(project.Root);
        var allowed = ProjectTrustService.AllowedSignersPath(project.Root);
        var buffer = Path.Combine(project.Root, "commit.buf");
        var content = "tree 4b825dc642cb6eb9a060e54bf8d69288fbee4904\nauthor Olivia <olivia@example.org> 1700000000 +0000\n\nSign me\n";
        File.WriteAllText(buffer, content);

        (int, string) SignAndVerify(KeyUser signer, out (int Exit, string Output) found)
        {
            // The sign call takes its key from this override, not from the path given with -f.
            SshKeygenCompat.KeyOverride = signer.OpenPrivateKey;
            try
            {
                Assert.Equal(0, GovernedProject.Run(["-Y", "sign", "-n", "git", "-f", "/tmp/key.pub", buffer]).Exit);
            }
            finally
            {
                SshKeygenCompat.KeyOverride = null;
            }
            // The signature file is the buffer path plus ".sig". The key is not revoked in this
            // test, so a single fixed verify time works.
            found = GovernedProject.Run(["-Y", "find-principals", "-f", allowed, "-s", buffer + ".sig", "-Overify-time=20300101000000"]);
            // Verify reads the signed content from stdin, so it gets exactly the text written to
            // the buffer.
            return GovernedProject.Run(["-Y", "verify", "-n", "git", "-f", allowed, "-I", project.Owner.Email, "-s", buffer + ".sig",
                "-Overify-time=20300101000000"], content);
        }

        var (exit, output) = SignAndVerify(project.Owner, out var principal);
        Assert.Equal((0, project.Owner.Email), (principal.Exit, principal.Output.Trim()));
        Assert.True(exit == 0, output);
        Assert.StartsWith("Good \"git\" signature for " + project.Owner.Email, output);

        (exit, output) = SignAndVerify(new KeyUser("Stranger"), out principal);
        Assert.Equal((1, "No principal matched."), (principal.Exit, principal.Output.Trim()));
        Assert.Equal((1, $"Could not verify signature for {project.Owner.Email}."), (exit, output.Trim()));
    }

    /// <summary>A revoked key's allowed_signers window: its signature verifies at a time before the revocation, not at one after it.</summary>
    [Fact]
    public void RevokedKey_VerifiesOnlyWithinItsValidityWindow()
    {
        using var project = new GovernedProject();
        var trust = new ProjectTrustService();
        // The owner revokes their own key. Enrolment was timestamped five minutes earlier, so the
        // key's window runs from then until now.
        trust.Revoke(project.Root, project.Owner.KeyId, "laptop lost", project.Owner);
        // Written after the revocation, so allowed_signers carries the key's validity window.
        trust.WriteAllowedSigners(project.Root);
        var buffer = Path.Combine(project.Root, "commit.buf");
        File.WriteAllText(buffer, "Sign me\n");
        SshKeygenCompat.KeyOverride = project.Owner.OpenPrivateKey;
        try { GovernedProject.Run(["-Y", "sign", "-n", "git", "-f", "/tmp/key.pub", buffer]); }
        finally { SshKeygenCompat.KeyOverride = null; }

        // The time is formatted as UTC with a trailing Z.
        int VerifyAt(DateTimeOffset when) => GovernedProject.Run(["-Y", "verify", "-n", "git", "-f", ProjectTrustService.AllowedSignersPath(project.Root),
            "-I", project.Owner.Email, "-s", buffer + ".sig", $"-Overify-time={when.UtcDateTime:yyyyMMddHHmmss}Z"], "Sign me\n").Exit;
        // Two minutes ago falls inside the window (enrolled five minutes ago, revoked just now),
        // so verify exits 0. One day ahead is after the revocation, so it exits 1.
        Assert.Equal((0, 1), (VerifyAt(DateTimeOffset.UtcNow.AddMinutes(-2)), VerifyAt(DateTimeOffset.UtcNow.AddDays(1))));
    }
}
