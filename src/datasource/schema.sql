-- the tables and procedures that Vote calls, for SQL Server
-- the vote counts: one row a poll and choice
CREATE TABLE PollVotes (
	PollName nvarchar(128) NOT NULL,
	Vote nvarchar(128) NOT NULL,
	VoteCount int NOT NULL,
	PRIMARY KEY (PollName, Vote)
)
GO

CREATE PROCEDURE GetVoteCount @PollName nvarchar(128)
AS
	SELECT Vote, VoteCount FROM PollVotes WHERE PollName = @PollName
GO

-- char pads the choice with blanks: RTRIM takes them off
CREATE PROCEDURE IncrementPoll @PollName nvarchar(128), @Vote char(128)
AS
	UPDATE PollVotes SET VoteCount = VoteCount + 1 WHERE PollName = @PollName AND Vote = RTRIM(@Vote)
	IF @@ROWCOUNT = 0
		INSERT INTO PollVotes (PollName, Vote, VoteCount) VALUES (@PollName, RTRIM(@Vote), 1)
GO
