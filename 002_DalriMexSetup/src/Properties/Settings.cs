/*
 * Adds an empty public constructor to the generated settings class.
 */
namespace DalriMexSetup.Properties
{
    sealed partial class Settings
    {

        public Settings()
        {
        }
    }
}
