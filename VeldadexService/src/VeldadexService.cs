/*
 * Prepares and runs the Veldadex integration as a hosted service. The constructor first runs an
 * idempotent SQL Server schema script and only then creates the single VeldadexIntegration
 * instance that Start and Stop share. Start sets hard-coded defaults on that instance's Manager,
 * overrides them from DNASettings rows keyed "VELDADEX", logs the resulting values and then starts
 * the integration. Database errors in the schema step and in the settings step are logged and
 * swallowed, so startup goes on with whatever schema exists and whatever settings were read before
 * the failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PrilaRio.DNAFusion;
using Veldadex.Integration;
using SmartInspectLogging;

namespace VeldadexService
{
    public class VeldadexService
    {
        /// <summary>
        /// Created once in the constructor and readonly, so Start configures and starts the same
        /// instance that Stop later stops.
        /// </summary>
        private readonly VeldadexIntegration _veldadexIntegration;
        /// <summary>
        /// The schema script runs to completion, or fails and is logged, before the integration
        /// object is built, so the integration is never created against a partly checked schema.
        /// Because UpdateDatabase catches its own exceptions, a schema failure does not stop
        /// construction.
        /// </summary>
        public VeldadexService()
        {
            UpdateDatabase();
            _veldadexIntegration = new VeldadexIntegration();
        }

        /// <summary>
        /// Returns true once the integration's Start call returns. Exceptions from the settings
        /// reads are caught and logged below, but an exception thrown by _veldadexIntegration.Start
        /// is not caught here and reaches the caller.
        /// </summary>
        public async Task<bool> Start()
        {
            // These defaults are written before the database is read, so any option with no
            // matching row, or any option not reached because a read failed, keeps the value set
            // here. For example, with no "HeartBeatFreqMs" row the Manager keeps 6000, and with no
            // "AllowDopEmptyFloors" row it keeps false.
            _veldadexIntegration.Manager.AutoHeartBeat = true;
            _veldadexIntegration.Manager.AllowDopEmptyFloors = false;
            _veldadexIntegration.Manager.HeartBeatWarnings = true;
            _veldadexIntegration.Manager.HeartBeatFreqMs = 6000;
            _veldadexIntegration.Manager.KgcHeartBeatSeconds = 8;
            _veldadexIntegration.Manager.KgcHeartBeatDisconnectSeconds = 16;
            _veldadexIntegration.Manager.CallTypeOffset = 20;
            _veldadexIntegration.Manager.IgnoreHeartBeats = false;

            // The context is opened only for the settings reads and is disposed at the end of this
            // block, before the values are logged and the integration is started.
            using (var context = Dna.DNAFusionDB())
            {
                // One try covers every read, so the first exception skips all remaining reads. For
                // example, if the "CallTypeOffset" query throws, the six options read before it
                // keep their database values, while CallTypeOffset and AllowDopEmptyFloors stay at
                // their defaults of 20 and false.
                try
                {
                    // Each option is one row keyed by KeyName "VELDADEX" and the option name; if
                    // several rows match, FirstOrDefault takes whichever the database returns
                    // first.
                    var setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "AutoHeartBeat");
                    if (setting != null)
                    {
                        // Boolean options are stored as integers in ValueSetting1. Only the value
                        // 1 gives true; 0, 2 or any other number gives false, so a row with 2
                        // turns AutoHeartBeat off even though the default is true.
                        _veldadexIntegration.Manager.AutoHeartBeat = setting.ValueSetting1 == 1;
                    }

                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "HeartBeatWarnings");
                    if (setting != null)
                    {
                        _veldadexIntegration.Manager.HeartBeatWarnings = setting.ValueSetting1 == 1;
                    }

                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "IgnoreHeartBeats");
                    if (setting != null)
                    {
                        // A matching row always overwrites the default. A row holding 0 sets
                        // IgnoreHeartBeats to false, the same as its default, while a row holding
                        // 1 sets it to true.
                        _veldadexIntegration.Manager.IgnoreHeartBeats = setting.ValueSetting1 == 1;
                    }

                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "HeartBeatFreqMs");
                    if (setting != null)
                    {
                        // Numeric options are copied from ValueSetting1 as stored, with no scaling
                        // or bounds applied here. A row value of 3000 becomes HeartBeatFreqMs 3000
                        // in place of the default 6000.
                        _veldadexIntegration.Manager.HeartBeatFreqMs = setting.ValueSetting1;
                    }
                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "KgcHeartBeatSeconds");
                    if (setting != null)
                    {
                        // Read separately from the disconnect setting that follows. Changing only
                        // this row, for example to 10, leaves KgcHeartBeatDisconnectSeconds at its
                        // default of 16, and neither value is compared with the other.
                        _veldadexIntegration.Manager.KgcHeartBeatSeconds = setting.ValueSetting1;
                    }

                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "KgcHeartBeatDisconnectSeconds");
                    if (setting != null)
                    {
                        _veldadexIntegration.Manager.KgcHeartBeatDisconnectSeconds = setting.ValueSetting1;
                    }

                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "CallTypeOffset");
                    if (setting != null)
                    {
                        // A row value of 0 replaces the default offset of 20 with 0. The value is
                        // applied to the Manager but is not among the values logged after this
                        // block.
                        _veldadexIntegration.Manager.CallTypeOffset = setting.ValueSetting1;
                    }

                    setting = context.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "VELDADEX" && s.SettingName == "AllowDopEmptyFloors");
                    if (setting != null)
                    {
                        // Read last of the eight options, so any exception in an earlier read
                        // leaves this at its default of false.
                        _veldadexIntegration.Manager.AllowDopEmptyFloors = setting.ValueSetting1 == 1;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown. Start then logs whatever values
                    // the Manager holds and starts the integration with them.
                    SiLogger.LogException("Opening DB Acquiring Settings", ex);
                }
            }
            // Logged after the using block so the log shows the values the integration actually
            // starts with, whether they came from the database or from the defaults.
            SiLogger.LogMessage("AllowDopEmptyFloors: {0}", _veldadexIntegration.Manager.AllowDopEmptyFloors);
            SiLogger.LogMessage("AutoHeartBeats: {0}", _veldadexIntegration.Manager.AutoHeartBeat);
            SiLogger.LogMessage("HeartBeatWarnings: {0}", _veldadexIntegration.Manager.HeartBeatWarnings);
            SiLogger.LogMessage("IgnoreHeartBeats: {0}", _veldadexIntegration.Manager.IgnoreHeartBeats);
            SiLogger.LogMessage("HeartBeatFreqMs: {0}", _veldadexIntegration.Manager.HeartBeatFreqMs);
            SiLogger.LogMessage("KGC HeartBeat Seconds: {0}", _veldadexIntegration.Manager.KgcHeartBeatSeconds);
            SiLogger.LogMessage("KGC HeartBeat Disconnect Seconds: {0}", _veldadexIntegration.Manager.KgcHeartBeatDisconnectSeconds);
            // Called only after every Manager property has been set, so the integration starts
            // with its final configuration and not with the defaults alone.
            _veldadexIntegration.Start();
            return true;
        }

        /// <summary>
        /// Runs when the Topshelf host stops the service. It stops the same integration instance
        /// that Start started and returns true to the host.
        /// </summary>
        public bool Stop()
        {
            _veldadexIntegration.Stop();
            return true;
        }

        /// <summary>
        /// Sends one T-SQL script in which every change is guarded by an existence check. A second
        /// run therefore finds everything in place and changes nothing, which makes it safe to call
        /// on every service construction.
        /// </summary>
        private void UpdateDatabase()
        {
            using (var context = Dna.DNAFusionDB())
            {
                try
                {
                    // Each column is added as NOT NULL with a named default constraint, so SQL
                    // Server fills rows that already exist with the default value: 0 for every
                    // column except DestSide, which gets 255. Columns on Veldadex.Groups and
                    // Veldadex.CardCallTypes are added only when that table already exists, and
                    // the script never creates either table. Veldadex.Turnstile is the only table
                    // the script creates, and its column defaults are added afterwards through
                    // sp_ExecuteSQL. The last block adds GroupId to a Turnstile table that lacks
                    // that column. When the table has just been created with GroupId, that block
                    // finds the column and adds nothing.
                    string schemaUpdateSql =
                        @"IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.Groups]') AND type in (N'U'))
                          BEGIN
                              IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                                WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='FloorOffset' AND O.Name = 'Veldadex.Groups')
                              BEGIN
                                ALTER TABLE [Veldadex.Groups] ADD [FloorOffset] [INT] NOT NULL CONSTRAINT [CF_Veldadex.Groups_FloorOffset] DEFAULT (0)
                              END
                          END;

                        IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.Groups]') AND type in (N'U'))
                        BEGIN
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='RcgifPortPrimary' AND O.Name = 'Veldadex.Groups')
                            BEGIN
                              ALTER TABLE [Veldadex.Groups] ADD RcgifPortPrimary [INT] NOT NULL CONSTRAINT [CF_Veldadex.Groups_RcgifPortPrimary] DEFAULT (0)
                            END
                        END;

                        IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.Groups]') AND type in (N'U'))
                        BEGIN
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='RcgifPortBackup' AND O.Name = 'Veldadex.Groups')
                            BEGIN
                              ALTER TABLE [Veldadex.Groups] ADD RcgifPortBackup [INT] NOT NULL CONSTRAINT [CF_Veldadex.Groups_RcgifPortBackup] DEFAULT (0)
                            END
                        END;

                        IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.Groups]') AND type in (N'U'))
                        BEGIN
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='RcgifPortBackup2' AND O.Name = 'Veldadex.Groups')
                            BEGIN
                              ALTER TABLE [Veldadex.Groups] ADD RcgifPortBackup2 [INT] NOT NULL CONSTRAINT [CF_Veldadex.Groups_RcgifPortBackup2] DEFAULT (0)
                            END
                        END;

                        IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.Groups]') AND type in (N'U'))
                        BEGIN
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='RcgifPortBackup3' AND O.Name = 'Veldadex.Groups')
                            BEGIN
                              ALTER TABLE [Veldadex.Groups] ADD RcgifPortBackup3 [INT] NOT NULL CONSTRAINT [CF_Veldadex.Groups_RcgifPortBackup3] DEFAULT (0)
                            END
                        END;

                        IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.Groups]') AND type in (N'U'))
                        BEGIN
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='RcgifPortBackup4' AND O.Name = 'Veldadex.Groups')
                            BEGIN
                              ALTER TABLE [Veldadex.Groups] ADD RcgifPortBackup4 [INT] NOT NULL CONSTRAINT [CF_Veldadex.Groups_RcgifPortBackup4] DEFAULT (0)
                            END
                        END;

                        IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Veldadex.CardCallTypes]') AND type in (N'U'))
                        BEGIN
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='DestFloor' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                              ALTER TABLE [Veldadex.CardCallTypes] ADD DestFloor [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_DestFloor] DEFAULT (0)
                            END
                            
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='DestSide' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                              ALTER TABLE [Veldadex.CardCallTypes] ADD DestSide [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_DestSide] DEFAULT (255)
                            END

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group1HomeFloor' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                                ALTER TABLE [Veldadex.CardCallTypes] ADD Group1HomeFloor [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group1HomeFloor] DEFAULT (0)
                            END

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group1HomeSide' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                              ALTER TABLE [Veldadex.CardCallTypes] ADD Group1HomeSide [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group1HomeSide] DEFAULT (0)
                            END

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group2HomeFloor' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                                ALTER TABLE [Veldadex.CardCallTypes] ADD Group2HomeFloor [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group2HomeFloor] DEFAULT (0)
                            END

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group2HomeSide' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                              ALTER TABLE [Veldadex.CardCallTypes] ADD Group2HomeSide [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group2HomeSide] DEFAULT (0)
                            END

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group3HomeFloor' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                                ALTER TABLE [Veldadex.CardCallTypes] ADD Group3HomeFloor [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group3HomeFloor] DEFAULT (0)
                            END
                            
                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group3HomeSide' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                                ALTER TABLE [Veldadex.CardCallTypes] ADD Group3HomeSide [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group3HomeSide] DEFAULT (0)
                            END     

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group4HomeFloor' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                                ALTER TABLE [Veldadex.CardCallTypes] ADD Group4HomeFloor [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group4HomeFloor] DEFAULT (0)
                            END

                            IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                            WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='Group4HomeSide' AND O.Name = 'Veldadex.CardCallTypes')
                            BEGIN
                                ALTER TABLE [Veldadex.CardCallTypes] ADD Group4HomeSide [INT] NOT NULL CONSTRAINT [CF_Veldadex.CardCallTypes_Group4HomeSide] DEFAULT (0)
                            END     
                        END;

                        IF NOT EXISTS (SELECT * FROM  dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[Veldadex.Turnstile]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                        BEGIN
                             CREATE TABLE [dbo].[Veldadex.Turnstile](
                                  [FloorId] [int] NOT NULL,
                                  [Id] [int] IDENTITY(1,1) NOT NULL,
                                  [TerminalId] [int] NOT NULL,
                                  [Description] [nvarchar](50) NULL,
                                  [DoorId] [int] NOT NULL,
                                  [DoorSrc] [int] NOT NULL,
                                  [DoorKey] [uniqueidentifier] NULL,
                                  [HostMacro] [int] NOT NULL,
                                  [Side] [int] NOT NULL,
                                  [GroupId] [int] NOT NULL,
                             CONSTRAINT [PK_Veldadex.Turnstile] PRIMARY KEY CLUSTERED 
                             (
                                  [Id] ASC
                             )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON ) ON [PRIMARY]
                             ) ON [PRIMARY]

                             EXEC sp_ExecuteSQL N'ALTER TABLE [dbo].[Veldadex.Turnstile] ADD  CONSTRAINT [DF_Veldadex.Turnstile_TerminalId]  DEFAULT ((0)) FOR [TerminalId];'
                             EXEC sp_ExecuteSQL N'ALTER TABLE [dbo].[Veldadex.Turnstile] ADD  CONSTRAINT [DF_Veldadex.Turnstile_DoorId]  DEFAULT ((0)) FOR [DoorId];'
                             EXEC sp_ExecuteSQL N'ALTER TABLE [dbo].[Veldadex.Turnstile] ADD  CONSTRAINT [DF_Veldadex.Turnstile_DoorSrc]  DEFAULT ((0)) FOR [DoorSrc];'
                             EXEC sp_ExecuteSQL N'ALTER TABLE [dbo].[Veldadex.Turnstile] ADD  CONSTRAINT [DF_Veldadex.Turnstile_HostMacro]  DEFAULT ((0)) FOR [HostMacro];'
                             EXEC sp_ExecuteSQL N'ALTER TABLE [dbo].[Veldadex.Turnstile] ADD  CONSTRAINT [DF_Veldadex.Turnstile_Side]  DEFAULT ((0)) FOR [Side];'
                             EXEC sp_ExecuteSQL N'ALTER TABLE [dbo].[Veldadex.Turnstile] ADD  CONSTRAINT [DF_Veldadex.GroupId]  DEFAULT ((0)) FOR [GroupId];'
                        END;

                        IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                        WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='GroupID' AND O.Name = 'Veldadex.Turnstile')
                        BEGIN
                           ALTER TABLE [Veldadex.Turnstile] ADD GroupId [INT] NOT NULL CONSTRAINT [DF_Veldadex.Turnstile_GroupId] DEFAULT (0) 
                        END; ";
                    // The whole script is sent in one ExecuteSqlCommand call on the context's
                    // database connection. Any SQL error raised by the server comes back as an
                    // exception and is handled by the catch below.
                    context.Database.ExecuteSqlCommand(schemaUpdateSql);
                }
                catch (Exception ex)
                {
                    // A schema error is only logged. The constructor then goes on to create the
                    // integration, which therefore runs against whatever schema the database has.
                    SiLogger.LogException("Updating Database Tables", ex);
                }
            }
        }
    }
}
