// Stand-in for the managed management helper that CLZManagementWrapper holds a GCHandle to: it
// counts the calls that reach it and answers the FIPS query from the framework's own setting.
using System.Security.Cryptography;

namespace CSharpCompiler {
    internal class CLZManagementHelper {
        internal int savedProjectInfo;
        internal int committedTransactions;

        internal void SaveProjectInfo() {
            savedProjectInfo++;
        }

        internal void CommitVerificationTransaction() {
            committedTransactions++;
        }

        internal bool IsInFipsMode() {
            return CryptoConfig.AllowOnlyFipsAlgorithms;
        }
    }
}
