// The phone's save import (AndroidSaveTransfer) names the migration SaveMigration; the class that
// migrates saves is Engine_SaveMigration.
global using SaveMigration = Peldelix.Save.Engine_SaveMigration;
