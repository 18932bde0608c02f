#!/usr/bin/perl
# Stand-in for vmware-cmd of the VMware VmPerl Scripting API, the control of a VMware server's virtual machines. It
# answers from the data file <host>.vms beside it (-H host; "localhost" without -H): the server's user, password
# and resources, then one [config file] section a virtual machine with its state (on, off, suspended, stuck),
# config values, start time and pending question; start, stop, reset, suspend and an answered question change the
# machine's state in that file.
#   vmware-cmd [-H host -U user -P password] -l | -s getresource NAME
#   vmware-cmd [-H host -U user -P password] CONFIG getstate | getconfig NAME | getuptime | getheartbeat |
#     start | stop | reset | suspend [MODE] | answer   (answer reads the choice's number from its input)
use strict;
use warnings;
use File::Basename;

binmode STDOUT, ':crlf';    # a Windows program's line ends

my %login;
while (@ARGV > 1 && $ARGV[0] =~ /^-[HUP]$/) { my $option = shift @ARGV; $login{$option} = shift @ARGV; }
my $host = lc($login{-H} // 'localhost');
my $file = dirname($0) . "/$host.vms";

sub fail { print "VMControl error $_[0]\n"; exit 1; }

open(my $in, '<', $file) or fail("-14: Unable to connect to the host $host");
my @lines = <$in>;
close $in;

# The line of KEY in SECTION ('' for the server), or where it goes when it is new; its value.
sub find {
	my ($section, $key) = @_;
	my ($current, $end) = ('', $section eq '' ? 0 : undef);
	for my $i (0 .. $#lines) {
		if ($lines[$i] =~ /^\[(.*)\]\s*$/) {
			last if $current eq $section && defined $end;
			$current = $1;
			$end = $i + 1 if $current eq $section;
		}
		elsif ($current eq $section) {
			return ($i, $1) if $lines[$i] =~ /^\s*\Q$key\E\s*=\s*(.*?)\s*$/;
			$end = $i + 1 if $lines[$i] =~ /\S/;
		}
	}
	return ($end // scalar @lines, undef);
}
sub get { return (find(@_))[1]; }
sub set {
	my ($section, $key, $value) = @_;
	my ($i, $old) = find($section, $key);
	splice(@lines, $i, defined $old ? 1 : 0, defined $value ? "$key = $value\n" : ());
}
sub save {
	open(my $out, '>', "$file.new") or fail("-1: $!");
	print $out @lines;
	close $out;
	rename("$file.new", $file) or fail("-1: $!");
}

if (exists $login{-H} && (($login{-U} // '') ne get('', 'user') || ($login{-P} // '') ne get('', 'password'))) {
	fail("-3: Login failed: the user name or password is incorrect");
}
my $vm = shift @ARGV // '';
if ($vm eq '-l') {
	print map { /^\[(.*)\]\s*$/ ? "$1\n" : () } @lines;
	exit;
}
if ($vm eq '-s') {
	my $name = $ARGV[1] // '';
	my $value = get('', $name);
	fail("-10: The server does not report the resource $name") unless defined $value;
	print "getresource($name) = $value\n";
	exit;
}
fail("-11: No such virtual machine: $vm") unless grep { /^\[\Q$vm\E\]\s*$/ } @lines;
my ($command, $argument) = (shift @ARGV // '', shift @ARGV // '');
my $state = get($vm, 'state');
my $uptime = $state eq 'on' ? time - (get($vm, 'started') // time) : 0;
if ($command eq 'getstate') { print "getstate() = $state\n"; }
elsif ($command eq 'getconfig') { print "getconfig($argument) = " . (get($vm, $argument) // '') . "\n"; }
elsif ($command eq 'getuptime') { print "getuptime() = $uptime\n"; }
elsif ($command eq 'getheartbeat') { print "getheartbeat() = " . (get($vm, 'tools') ? $uptime : 0) . "\n"; }
elsif ($command =~ /^(start|stop|reset|suspend)$/) {
	fail("-13: Virtual machine requires user input to continue") if $state eq 'stuck';
	my $from = $command eq 'start' ? qr/^(off|suspended)$/ : qr/^on$/;
	fail("-8: The virtual machine is $state: it cannot $command") unless $state =~ $from;
	set($vm, 'started', time) if $state eq 'off' || $command eq 'reset';
	my %to = (start => 'on', stop => 'off', reset => 'on', suspend => 'suspended');
	set($vm, 'state', defined get($vm, 'question') && $command eq 'start' ? 'stuck' : $to{$command});
	save();
	fail("-13: Virtual machine requires user input to continue") if get($vm, 'state') eq 'stuck';
	print "$command($argument) = 1\n";
}
elsif ($command eq 'answer') {
	my $question = get($vm, 'question');
	fail("-12: The virtual machine has no question pending") unless defined $question && $state eq 'stuck';
	my @choices = split /\|/, get($vm, 'choices') // 'OK';
	print "Question (id = 1) : $question\n";
	print "\t$_) $choices[$_]\n" for 0 .. $#choices;
	print "Select choice. Press enter for default <0> : ";
	my $choice = <STDIN> // '';
	$choice =~ s/\s+//g;
	$choice = 0 if $choice eq '';
	fail("-9: Invalid choice $choice") unless $choice =~ /^\d+$/ && $choice <= $#choices;
	set($vm, 'question', undef);
	set($vm, 'choices', undef);
	set($vm, 'state', 'on');
	save();
	print "\nselected $choice : $choices[$choice]\n";
}
else { fail("-6: Unknown command $command"); }
