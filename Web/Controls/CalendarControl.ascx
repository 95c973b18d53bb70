<%@ Control Language="C#" AutoEventWireup="true" CodeFile="CalendarControl.ascx.cs" Inherits="Controls_CalendarControl" %>
<style type="text/css">
    .headerMainBold { font-weight: bold; }
    .navigation input[type=image] { width: 20px; height: 20px; border: 1px solid #888888; vertical-align: middle; }
    .timeline td, .timeline th { padding: 0; border: 1px solid #cccccc; height: 24px; }
    .cell { position: relative; overflow: hidden; }
    .cell .event, .cell .marker, .cell .reserve { position: absolute; top: 0; left: 0; height: 22px; }
    .cell .event { background: #99ccff; }
    .cell .marker { width: 1px; background: #ff0000; }
</style>
<div class="navigation">
    <asp:TextBox ID="textboxDate" runat="server" AutoPostBack="true" CausesValidation="true" />
    <asp:CustomValidator ID="dateValidator" runat="server" ControlToValidate="textboxDate" />
    <asp:ImageButton ID="buttonCalendar" runat="server" ImageUrl="~/Images/Calendar.gif" AlternateText="Choose a date" />
    <asp:ImageButton ID="buttonToday" runat="server" ImageUrl="~/Images/Today.gif" AlternateText="Today" />
    <asp:ImageButton ID="buttonLeft" runat="server" ImageUrl="~/Images/Left.gif" />
    <asp:ImageButton ID="buttonRight" runat="server" ImageUrl="~/Images/Right.gif" />
    <asp:ImageButton ID="buttonView" runat="server" />
    <asp:Calendar ID="dateSelector" runat="server" Visible="false" />
</div>
<table class="timeline" style="width: <%= m_CalendarWidth %>px; border-collapse: collapse;">
    <tr>
        <th></th>
        <asp:Repeater ID="repeaterTimelineHeader" runat="server">
            <ItemTemplate><th style="width: <%# CellWidth %>px;"><asp:Label ID="labelTimeLine" runat="server" Text='<%# Eval("Description") %>' /></th></ItemTemplate>
        </asp:Repeater>
    </tr>
    <asp:Repeater ID="repeaterResources" runat="server">
        <ItemTemplate>
            <tr>
                <td class="resource"><%# Eval("DisplayName") %></td>
                <asp:Repeater ID="repeaterTimelineBody" runat="server">
                    <ItemTemplate>
                        <td class="cell">
                            <asp:Image ID="imageBodyBackground" runat="server" ImageUrl="~/Images/BgDay.gif" Height="22" />
                            <asp:Repeater ID="repeaterEvents" runat="server">
                                <ItemTemplate><asp:Image ID="imageEvent" runat="server" CssClass="event" ImageUrl="~/Images/Event.gif" /></ItemTemplate>
                            </asp:Repeater>
                            <asp:Image ID="imageActualTime" runat="server" CssClass="marker" ImageUrl="~/Images/ActualTime.gif" />
                            <asp:ImageButton ID="btnMakeReservation" runat="server" CssClass="reserve" ImageUrl="~/Images/Reserve.gif" OnClick="MakeReservation" />
                        </td>
                    </ItemTemplate>
                </asp:Repeater>
            </tr>
        </ItemTemplate>
    </asp:Repeater>
</table>
<asp:Panel ID="debugInfo" runat="server" Visible="false">
    <asp:Repeater ID="repeaterDebug" runat="server">
        <ItemTemplate><div><%# Eval("DisplayName") %> &lt;<%# Eval("Name") %>&gt; <%# Eval("PrimaryKey") %></div></ItemTemplate>
    </asp:Repeater>
</asp:Panel>
