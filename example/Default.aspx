<%@ Page Language="C#" %>
<%@ Register TagPrefix="poll" Namespace="Microsoft" Assembly="Vote" %>
<html>
<body>
	<form runat="server">
		<poll:Vote id="LanguagePoll" runat="server" Path="poll.xml" ButtonText="Cast your vote" BarForeColor="SteelBlue">
			<QuestionStyle Font-Bold="true" />
			<ItemStyle ForeColor="DarkSlateGray" />
			<ButtonStyle BackColor="LightSteelBlue" />
		</poll:Vote>
	</form>
</body>
</html>
