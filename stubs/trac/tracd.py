#!/usr/bin/env python3
"""Stand-in for a Trac server with its XmlRpcPlugin, which no registry serves.

It serves, on Python's standard xmlrpc.server, only the XML-RPC methods that the provider calls,
shaped as XmlRpcPlugin shapes them. Tickets live in memory; attachments, and the notification
lines that stand for Trac's e-mail (notify.log), are written under ENVDIR.

    python3 stubs/trac/tracd.py --port N [--user NAME:PASSWORD ...] ENVDIR

/xmlrpc is anonymous; /login/xmlrpc asks for HTTP Basic authentication as one of the --user pairs.
"""
import argparse
import base64
import datetime
import itertools
import os
from xmlrpc.client import Fault
from xmlrpc.server import SimpleXMLRPCRequestHandler, SimpleXMLRPCServer

# Attributes that ticket.update takes but that are not ticket fields.
NOT_FIELDS = {'time', 'changetime', '_ts', 'action', 'comment'}


class Handler(SimpleXMLRPCRequestHandler):
    rpc_paths = ('/xmlrpc', '/login/xmlrpc')

    def do_POST(self):
        user = 'anonymous'
        if self.path == '/login/xmlrpc':
            user = self.server.users.get(self.headers.get('Authorization', ''))
            if user is None:
                self.rfile.read(int(self.headers.get('Content-Length', 0)))
                self.send_response(401)
                self.send_header('WWW-Authenticate', 'Basic realm="trac"')
                self.send_header('Content-Length', '0')
                self.end_headers()
                return
        self.server.user = user
        super().do_POST()


class Tickets:
    def __init__(self, server, envdir):
        self.server, self.envdir = server, envdir
        self.tickets = {}
        self.ids = itertools.count(1)
        self.stamps = itertools.count(1)

    def _ticket(self, id):
        if id not in self.tickets:
            raise Fault(404, 'Ticket %s does not exist.' % id)
        return self.tickets[id]

    def _now(self, when):
        return when or datetime.datetime.now(datetime.timezone.utc).replace(tzinfo=None, microsecond=0)

    def _changed(self, t, when):
        t['changetime'] = self._now(when)
        t['_ts'] = str(next(self.stamps))
        return t['changetime']

    def _notify(self, notify, id, what, text):
        if notify:
            with open(os.path.join(self.envdir, 'notify.log'), 'a') as f:
                f.write('#%d %s by %s: %s\n' % (id, what, self.server.user, text))

    def create(self, summary, description, attributes={}, notify=False, when=None):
        """Create a new ticket, returning the ticket ID."""
        id = next(self.ids)
        fields = {k: v for k, v in attributes.items() if k not in NOT_FIELDS}
        fields.update(summary=summary, description=description, status='new', reporter=self.server.user)
        t = self.tickets[id] = {'fields': fields, 'log': []}
        t['time'] = self._changed(t, when)
        self._notify(notify, id, 'created', summary)
        return id

    def get(self, id):
        """Fetch a ticket. Returns [id, time_created, time_changed, attributes]."""
        t = self._ticket(id)
        attributes = dict(t['fields'], time=t['time'], changetime=t['changetime'], _ts=t['_ts'])
        return [id, t['time'], t['changetime'], attributes]

    def update(self, id, comment, attributes={}, notify=False, author='', when=None):
        """Update a ticket, returning the new ticket as ticket.get does. The attribute 'action'
        (default 'leave') is one of ticket.getActions; '_ts' guards against a change since the last get."""
        t = self._ticket(id)
        if '_ts' in attributes and attributes['_ts'] != t['_ts']:
            raise Fault(1, 'Ticket has been updated since last get().')
        action = attributes.get('action', 'leave')
        if action not in [a[0] for a in self.getActions(id)]:
            raise Fault(1, 'Invalid action "%s" for ticket %d.' % (action, id))
        changes = {k: v for k, v in attributes.items() if k not in NOT_FIELDS and not k.startswith('action_')}
        changes.update({
            'accept': {'status': 'accepted'},
            'resolve': {'status': 'closed',
                        'resolution': attributes.get('action_resolve_resolve_resolution', 'fixed')},
            'reopen': {'status': 'reopened'},
            'reassign': {'status': 'assigned', 'owner': attributes.get('action_reassign_reassign_owner', '')},
        }.get(action, {}))
        when = self._changed(t, when)
        for field, value in changes.items():
            old = t['fields'].get(field, '')
            if value != old:
                t['log'].append([when, self.server.user, field, old, value, 1])
                t['fields'][field] = value
        t['log'].append([when, self.server.user, 'comment', '', comment, 1])
        self._notify(notify, id, 'changed', comment)
        return self.get(id)

    def getActions(self, id):
        """Returns the actions that can be performed on the ticket as a list of
        [action, label, hints, [[input_name, default, options], ...]]."""
        if self._ticket(id)['fields']['status'] == 'closed':
            return [['leave', 'leave', 'The ticket stays closed.', []],
                    ['reopen', 'reopen', 'The resolution will be deleted.', []]]
        return [['leave', 'leave', 'The ticket stays as it is.', []],
                ['resolve', 'resolve', 'The ticket will be closed.',
                 [['action_resolve_resolve_resolution', 'fixed',
                   ['fixed', 'invalid', 'wontfix', 'duplicate', 'worksforme']]]],
                ['reassign', 'reassign', 'The ticket will be given to another owner.',
                 [['action_reassign_reassign_owner', self.server.user, []]]],
                ['accept', 'accept', 'The ticket will be accepted.', []]]

    def changeLog(self, id, when=0):
        """Return the changelog as a list of [time, author, field, oldvalue, newvalue, permanent]."""
        return [row for row in self._ticket(id)['log'] if not when or row[0] == when]

    def delete(self, id):
        """Delete the ticket with the given ID."""
        self._ticket(id)
        del self.tickets[id]
        return 0

    def putAttachment(self, id, filename, description, data, replace=True):
        """Add an attachment to a ticket, replacing one of the same name if replace is true, else
        storing it under a new name. Returns the name the attachment is stored under."""
        t = self._ticket(id)
        folder = os.path.join(self.envdir, 'attachments', 'ticket', str(id))
        os.makedirs(folder, exist_ok=True)
        name = os.path.basename(filename)
        stem, ext = os.path.splitext(name)
        n = 1
        while not replace and os.path.exists(os.path.join(folder, name)):
            n += 1
            name = '%s.%d%s' % (stem, n, ext)
        with open(os.path.join(folder, name), 'wb') as f:
            f.write(data)
        t['log'].append([self._now(None), self.server.user, 'attachment', '', name, 1])
        return name


def main():
    parser = argparse.ArgumentParser(description='Trac XmlRpcPlugin stand-in')
    parser.add_argument('--port', type=int, default=8000, help='0 takes a free port')
    parser.add_argument('--user', action='append', default=[], metavar='NAME:PASSWORD')
    parser.add_argument('envdir')
    args = parser.parse_args()
    os.makedirs(args.envdir, exist_ok=True)
    server = SimpleXMLRPCServer(('127.0.0.1', args.port), Handler, logRequests=False,
                                allow_none=True, use_builtin_types=True)
    server.users = {'Basic ' + base64.b64encode(u.encode()).decode(): u.split(':', 1)[0] for u in args.user}
    server.register_introspection_functions()
    tickets = Tickets(server, args.envdir)
    for name in ('create', 'get', 'update', 'getActions', 'changeLog', 'delete', 'putAttachment'):
        server.register_function(getattr(tickets, name), 'ticket.' + name)
    print('http://127.0.0.1:%d/' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
