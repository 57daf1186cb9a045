// The phone's save import (AndroidSaveTransfer) names the save classes without their Engine_
// prefix: SaveMigration is Engine_SaveMigration, the class that migrates saves, and SaveProfiles
// is Engine_SaveProfiles, the profile catalogue.
global using SaveMigration = Peldelix.Save.Engine_SaveMigration;
global using SaveProfiles = Peldelix.Save.Engine_SaveProfiles;
