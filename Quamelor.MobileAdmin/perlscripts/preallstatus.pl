# Lists the virtual machines registered on a VMware server, one a line: <config file>^<display name>^<state> with the
# state as VM_EXECUTION_STATE_ON, _OFF, _SUSPENDED or _STUCK; "no registered VMs" when there are none; a server's
# error as its text. Arguments: server user password. The VMware page writes allstatus.pl from this file after a
# BEGIN block that puts the VmPerl Scripting API's folder on @INC, and runs it with that API's perl.exe, beside which
# vmware-cmd.bat is.
use strict;
use warnings;

my ($server, $user, $password) = @ARGV;

sub vmware_cmd {
	open(my $output, '-|', 'vmware-cmd.bat', '-H', $server, '-U', $user, '-P', $password, @_)
		or die "Error: cannot run vmware-cmd.bat: $!\n";
	my @lines = <$output>;
	close $output;
	s/\r?\n$// for @lines;
	my @errors = grep { /^VMControl error/i } @lines;
	if (@errors) {
		print "$errors[0]\n";
		exit 1;
	}
	return @lines;
}

sub value {
	my ($line) = vmware_cmd(@_);
	return $line =~ /= (.*)$/ ? $1 : '';
}

my @vms = vmware_cmd('-l');
print "no registered VMs\n" unless @vms;
foreach my $vm (@vms) {
	print "$vm^" . value($vm, 'getconfig', 'displayName') . '^VM_EXECUTION_STATE_' . uc(value($vm, 'getstate')) . "\n";
}
